// Stand-in for the host's other card payment systems (Brarovo.CashServer.PaymentSystem.Plastek, .Braratro, braratroFront.Net).
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.CashServer.PaymentSystem.Plastek
{
    /// <summary>A card of the Plastek payment system, as its card parser recognises it.</summary>
    public sealed class PlastekCard : ICardInfo
    {
        public PlastekCard(string number, string pin, string type)
        {
            Number = number;
            Pin = pin;
            Type = type;
        }

        public string Number { get; }

        public string Pin { get; }

        public string Type { get; }
    }
}

namespace Brarovo.CashServer.PaymentSystem.Braratro
{
    // The plug-in imports this namespace but uses none of its types.
    internal static class BraratroNamespace
    {
    }
}

namespace braratroFront.Net
{
    // The plug-in imports this namespace but uses none of its types.
    internal static class BraratroFrontNamespace
    {
    }
}
