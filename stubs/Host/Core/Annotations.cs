// Stand-in for the host's code annotation attributes (Brarovo.Framework.Attributes.JetBrains, Brarovo.Framework.Common).
using System;

namespace Brarovo.Framework.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }

    /// <summary>Marks a use of a host member that is allowed only with the given reason.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
    public sealed class AllowedToBeUsedAttribute : Attribute
    {
        public AllowedToBeUsedAttribute(string reason)
        {
            Reason = reason;
        }

        public string Reason { get; }
    }
}

namespace Brarovo.Framework.Common
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    /// <summary>Marks a class whose instances the cash server stores as data.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CashServerDataClassAttribute : Attribute
    {
    }
}
