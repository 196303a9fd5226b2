// Stand-in for the host's service helpers (Brarovo.CashServer.Services.Helpers, .Core, .Exceptions, cooking place extensions in .Extensions).
using System;
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;

namespace Brarovo.CashServer.Services.Helpers
{
    public static class ListExtensions
    {
        public static IReadOnlyList<T> AsReadOnly<T>(IList<T> list)
        {
            return new System.Collections.ObjectModel.ReadOnlyCollection<T>(list);
        }
    }
}

namespace Brarovo.CashServer.Services.Core
{
    /// <summary>How the host runs a long operation; the stand-in has only the silent way.</summary>
    public sealed class ServiceBackgroundRunner
    {
        private ServiceBackgroundRunner()
        {
        }

        public static ServiceBackgroundRunner Silent { get; } = new ServiceBackgroundRunner();
    }
}

namespace Brarovo.CashServer.Services.Exceptions
{
    /// <summary>The product's cooking place type is not set up, so it cannot be added to an order.</summary>
    public sealed class CookingPlaceTypeNotConfiguredException : Exception
    {
        public CookingPlaceTypeNotConfiguredException(string message)
            : base(message)
        {
        }
    }
}

namespace Brarovo.CashServer.Services.Extensions
{
    public static class CookingPlaceExtensions
    {
        public static ICookingPlaceType GetCookingPlaceType(this IProduct product)
        {
            return product.CookingPlaceType;
        }

        /// <summary>The cooking place of the type in the section (the stand-in has one per type) and no additional places.</summary>
        public static (ICookingPlace, IReadOnlyList<ICookingPlace>) GetCookingPlace(this ICookingPlaceType cookingPlaceType, IRestaurantSection restaurantSection, IProduct product)
        {
            var place = new NamedEntity(cookingPlaceType.Id, cookingPlaceType.Name + " / " + restaurantSection?.Name);
            return (place, Array.Empty<ICookingPlace>());
        }
    }
}
