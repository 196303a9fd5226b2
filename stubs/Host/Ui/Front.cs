// Stand-in for the host's front models, cheque settings, magnet card parser and helpers (Brarovo.Front.Model, Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.*, Brarovo.Front.Views.Cheques, Brarovo.Front.Common.*).
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Session.Login;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Orders;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Products;

namespace Brarovo.Front.Model
{
    /// <summary>The front's models: the orders list (with the selected order) and the products.</summary>
    public sealed class ModelFactoryBase
    {
        public static ModelFactoryBase Instance { get; } = new ModelFactoryBase();

        private ModelFactoryBase()
        {
        }

        public OrdersModel AllOrders { get; } = new OrdersModel();

        public ProductsModel AllProducts { get; } = new ProductsModel();

        /// <summary>Reloads the orders list; the stand-in has no list to reload.</summary>
        public void UpdateOrders()
        {
            Console.WriteLine("[front] orders updated");
        }
    }

    public sealed class OrdersModel
    {
        /// <summary>The order selected on screen; set by FrontHost or a test.</summary>
        public IOrderInfoModel SelectedOrderInfo { get; set; }
    }

    public sealed class ProductsModel
    {
        /// <summary>The products of the server's entities that are not deleted.</summary>
        public IEnumerable<IProductModel> GetAllProducts()
        {
            return ServiceFactory.Instance.ServerEntities.GetAllNotDeleted<IProduct>()
                .Select(product => (IProductModel)new ProductModel(product))
                .ToList();
        }
    }
}

namespace Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Orders
{
    public interface IOrderInfoModel
    {
        Guid Id { get; }
    }

    public sealed class OrderInfoModel : IOrderInfoModel
    {
        public OrderInfoModel(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }
}

namespace Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Products
{
    public interface IProductModel
    {
        string Name { get; }

        IProduct BaseProduct { get; }
    }

    public sealed class ProductModel : IProductModel
    {
        public ProductModel(IProduct product)
        {
            BaseProduct = product ?? throw new ArgumentNullException(nameof(product));
        }

        public string Name
        {
            get { return BaseProduct.Name; }
        }

        public IProduct BaseProduct { get; }
    }
}

namespace Brarovo.Front.Views.Cheques.ChequeBase.Services.Config
{
    /// <summary>The cafe setup cheques print (header, footer): the host configuration's.</summary>
    public static class CafeSetup
    {
        public static Brarovo.CashServer.Services.CafeSetup Instance
        {
            get { return ServiceFactory.Instance.Config.CafeSetup.Instance; }
        }
    }
}

namespace Brarovo.Front.Views.Cheques.ChequeBase.Services
{
    /// <summary>The users cheques print (the cashier): the host's users service.</summary>
    public static class Users
    {
        public static LoginSession ActiveSession
        {
            get { return ServiceFactory.Instance.Users.ActiveSession; }
        }
    }
}

namespace Brarovo.Front.Common.Ui.Core.CardProcessor.CardParser
{
    /// <summary>A plain magnetic card: the number on its second track.</summary>
    public sealed class MagnetCard : ICardInfo
    {
        public MagnetCard(string number)
        {
            Number = number;
        }

        public string Number { get; }
    }

    /// <summary>The host's parser of plain magnetic cards (card type "magnet").</summary>
    public sealed class MagnetCardParser : BaseCardParser
    {
        public override string CardType
        {
            get { return "magnet"; }
        }

        public override ICardInfo Parse(MagnetTrackData trackData)
        {
            var track = trackData == null ? null : trackData.Track2;
            if (string.IsNullOrEmpty(track))
                return null;
            return new MagnetCard(track.Trim(';', '?'));
        }
    }
}

namespace Brarovo.Front.Common.Utils
{
    public static class PhoneUtils
    {
        public static bool IsRussianCountryCode(string countryPhoneCode)
        {
            return countryPhoneCode != null && countryPhoneCode.TrimStart('+') == "7";
        }

        /// <summary>The typed digits with the country code in front ("+79001234567"); empty when nothing is typed.</summary>
        public static string FormatPhoneNumberForIdentity(string countryPhoneCode, string digits)
        {
            if (string.IsNullOrEmpty(digits))
                return string.Empty;
            return "+" + (countryPhoneCode ?? string.Empty).TrimStart('+') + digits;
        }
    }
}

namespace Brarovo.Front.Common
{
    internal static class CommonNamespace
    {
    }
}

namespace Brarovo.Front.Common.Core.CardProcessor.CardParser
{
    internal static class CardParserNamespace
    {
    }
}

namespace Brarovo.Front.Common.Ui.Settings
{
    internal static class SettingsNamespace
    {
    }
}

namespace Brarovo.Front.Common.Ui.UserInterface.Dialogs
{
    internal static class DialogsNamespace
    {
    }
}

namespace Brarovo.Front.Common.Ui.UserInterface.Infrastructure
{
    internal static class InfrastructureNamespace
    {
    }
}

namespace Brarovo.Front.Common.Ui.MvcFramework.Windows
{
    internal static class WindowsNamespace
    {
    }
}

namespace Brarovo.Front.Main.MVC.Views
{
    internal static class ViewsNamespace
    {
    }
}

namespace Brarovo.Front.PrintTemplates.MacroProcessing.MacroData.Payment
{
    internal static class PaymentNamespace
    {
    }
}

namespace Brarovo.Common.Ui
{
    internal static class UiNamespace
    {
    }
}
