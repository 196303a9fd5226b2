/*
 * Static entry points that open jalneLio popups, message boxes, choosers and navigation on the
 * front-end view manager, and hand the cashier's choice back as a return value. Popup methods wrap
 * their arguments in a view state and pass it to ShowPopup, or to ShowPopupWithResult when a
 * result is needed. Change replenishment works out the remainder below the smallest banknote
 * before asking the cashier. Free-product selection first filters every product by availability
 * for the order, then by the given product codes. No state is kept between calls; the view manager
 * is looked up again on every use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.States;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Deliveries;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Front.Common.MessageBox;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Localization.Resources;
using Brarovo.Front.Model;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Products;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Currency;
using Brarovo.Front.Main.MVC;
using Brarovo.Front.Main.MVC.States;

using Localization = Brarovo.Front.Localization.Resources.JalneLioLocalResources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    static class JalneLioViewManager
    {
        /// <summary>
        /// Cast from Controller.ViewManager on each access, so an instance of a different type
        /// raises InvalidCastException at the first popup call.
        /// </summary>
        private static ViewManager ViewManager => (ViewManager) Controller.ViewManager;

        public static void ShowCardAndPhonePopup()
        {
            ViewManager.ShowPopup(new JalneLioCardAndPhoneSettingsState());
        }

        public static void ShowPaymentIsDisabledPopup()
        {
            ViewManager.MessageBox.Show(Localization.PaymentIsDisabled, Localization.JalneLio);
        }

        public static void ShowActivationPopup()
        {
            ViewManager.ShowPopup(new JalneLioActivationCodeState());
        }

        public static void ShowReplenishmentPopup(INonCashPaymentType jalneLioPaymentType)
        {
            ViewManager.ShowPopup(new JalneLioReplenishmentState(jalneLioPaymentType));
        }

        public static void ShowUserInfoPopup(JalneLioCard userCard, string description)
        {
            // A null card is rejected before any UI opens. The false flag marks this as the
            // info-only variant, while ShowUserInfoConfirmationPopup passes true to the same
            // state.
            if (userCard == null)
                throw new ArgumentNullException(nameof(userCard));
            ViewManager.ShowPopup(new JalneLioUserInfoState(userCard, description, false));
        }

        /// <summary>
        /// Returns null to give all change in cash, or the sum to put on the card. The remainder is
        /// the change modulo the smallest note: 137 with minDenomination 50 gives 137 - 50 * 2 =
        /// 37. A zero denomination skips the division and keeps the whole change.
        /// </summary>
        public static decimal? ShowReplenishForChangePopup(decimal orderChangeSum, decimal minDenomination)
        {
            // сдача меньше минимальной купюры
            var replenishSum = minDenomination == 0
                ? orderChangeSum
                : orderChangeSum - minDenomination * Math.Floor(orderChangeSum / minDenomination);

            // Equality means no part of the change can be paid in notes, for example 30 with notes
            // of 50 or a zero denomination, so only two buttons are shown. True maps to the first
            // button (take change) and yields null; otherwise the whole change is replenished.
            if (replenishSum == orderChangeSum)
            {
                return ViewManager.MessageBox.ShowVariant1Variant2(
                    string.Format(Localization.ChangeMessageFormat,
                        CurrencyHelper.MoneyToString(orderChangeSum)), Localization.OrderChangeTitle,
                    Localization.GetChangeButton, Localization.ReplenishForAllChange)
                    ? (decimal?)null
                    : orderChangeSum;
            }
            // The three buttons map to null (cash), the full change, or only the remainder; any
            // other result throws InvalidOperationException.
            switch (ViewManager.MessageBox.ShowVariant1Variant2Variant3(
                string.Format(Localization.ChangeMessageFormat,
                    CurrencyHelper.MoneyToString(orderChangeSum)), Localization.OrderChangeTitle,
                Localization.GetChangeButton, Localization.ReplenishForAllChange,
                string.Format(Localization.ReplenishForPartOfChangeFormat,
                    CurrencyHelper.MoneyToString(replenishSum))))
            {
                case MessageBoxVariants.Variant1:
                    return null;
                case MessageBoxVariants.Variant2:
                    return orderChangeSum;
                case MessageBoxVariants.Variant3:
                    return replenishSum;
                default:
                    throw new InvalidOperationException();
            }
        }

        public static bool ShowUserInfoConfirmationPopup(JalneLioCard userCard, string description)
        {
            if (userCard == null)
                throw new ArgumentNullException(nameof(userCard));
            // Unlike ShowUserInfoPopup, this blocks for a result, and the bool from the state is
            // returned as is.
            return ViewManager.ShowPopupWithResult(new JalneLioUserInfoState(userCard, description, true));
        }

        [CanBeNull]
        public static JalneLioCard ShowCardPopup(INonCashPaymentType jalneLioPaymentType, IBaseOrderEntity order)
        {
            // Returns whatever card the view state yields, which may be null.
            return ViewManager.ShowPopupWithResult(new JalneLioCardViewState(jalneLioPaymentType, order));
        }

        [CanBeNull]
        public static JalneLioWizardResult ShowWizardPopup(JalneLioPaymentItem jalneLioPaymentItem, IDeliveryOrderBuilder order,
            ICustomer customer, bool force, bool interactive, JalneLioCard card)
        {
            // Only the payment item is checked for null; order, customer and card go to the wizard
            // state unchecked.
            if (jalneLioPaymentItem == null)
                throw new ArgumentNullException(nameof(jalneLioPaymentItem));
            var viewState = new JalneLioWizardState(jalneLioPaymentItem, order, customer, force, interactive, card);
            return ViewManager.ShowPopupWithResult(viewState);
        }

        public static void ShowWalletsBalancesPopup(IEnumerable<global::jalneLio.Service.Contracts.Front.Data.UserWallet> wallets)
        {
            if (wallets == null)
                throw new ArgumentNullException(nameof(wallets));
            // Each wallet is projected to an id, a balance and the wallet's display name. The
            // dialog has an OK button and a print-statement button, and its result is discarded.
            var models = wallets.Select(wallet => new WalletModel {Id = wallet.Id, Balance = wallet.Balance, Name = wallet.Wallet.Name});
            var state = new WalletsViewState(new WalletsViewModel(models, Localization.WalletBalancesPopupTitle, CommonUILocalResources.OK, Localization.PrintStatementButton));
            ViewManager.ShowPopupWithResult(state);
        }

        [CanBeNull]
        public static WalletModel ShowWalletsForReplenishmentPopup(IEnumerable<global::jalneLio.Service.Contracts.Front.Data.UserWallet> wallets)
        {
            if (wallets == null)
                throw new ArgumentNullException(nameof(wallets));
            var wallModels = wallets.Select(wallet => new WalletModel { Id = wallet.Id, Balance = wallet.Balance, Name= wallet.Wallet.Name });
            // Same projection as the balances popup, but with cancel and replenish buttons. The
            // chosen wallet model, or null, is returned to the caller.
            var state = new WalletsViewState(new WalletsViewModel(wallModels, Localization.ChooseWalletForReplenishment, CommonUILocalResources.CANCEL, Localization.WalletReplenishButton));
            return ViewManager.ShowPopupWithResult(state);
        }

        /// <summary>
        /// Не смогли добавить в чек prepaid товар. Спрашиваем у кассира, нужно ли выбрать другой prepaid товар в заказе.
        /// Если кассир нажмет "Не нужно", значит выход из режима работы с базой
        /// </summary>
        public static bool AskCashierToNavigateToOrderEditForAddingFreeProduct()
        {
            // The first button offers to pick another free product and the second records the
            // guest's refusal. The bool is returned unchanged.
            return ViewManager.MessageBox.ShowVariant1Variant2(Localization.KeywordActivationFreeProductNotOrdered,
                Localization.Keyword, Localization.KeywordActivationChooseFreeProduct, Localization.KeywordActivationGuestRejected);
        }

        public static void NavigateToOrderEdit(Guid orderId)
        {
            // выходим из режима braratroCard, здесь не используем отмену заказа, чтобы не было доп. окна "Вы уверены"
            ViewManager.DisableGoBack();

            ViewManager.NavigateToOrderEditIfPossible(orderId);
        }

        public static void NavigateToDeliveryEdit(IDeliveryOrderEntity order, ICustomerEntity customer)
        {
            // выходим из режима braratroCard, здесь не используем отмену заказа, чтобы не было доп. окна "Вы уверены"
            ViewManager.DisableGoBack();
            // The trailing false and null arguments are passed through unchanged to the view
            // manager's delivery-edit overload.
            ViewManager.NavigateToDeliveryEdit(order, customer, false, null, false, null);
        }

        [PublicAPI]
        [CanBeNull]
        public static IProductModel ShowFreeProductChoosePopup(IBaseOrder order, IEnumerable<string> productCodes)
        {
            // Both arguments are checked up front because GetFreeAvailableProducts does not check
            // them itself.
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (productCodes == null)
                throw new ArgumentNullException(nameof(productCodes));
            var allFreeProducts = GetFreeAvailableProducts(order, productCodes);

            // With no matching product the chooser is not shown and null is returned at once.
            if (allFreeProducts.Count > 0)
            {
                var chosenProduct = ViewManager.ShowChooserPopup(allFreeProducts, p => p.Name,
                    Localization.FreeProductChoosePopupTitle,
                    Localization.FreeProductChoosePopupHelp);
                // GetValueOrDefault unwraps the chooser result, so a chooser that returns no value
                // yields the default, which is null for this interface.
                return chosenProduct.GetValueOrDefault();
            }
            return null;
        }

        /// <summary>
        /// The availability filter runs before the code filter, so availability is checked for
        /// every product in the catalogue. Codes are matched case-insensitively and duplicates
        /// collapse in the set: the codes "a12" and "A12" both match a product numbered A12.
        /// </summary>
        public static List<IProductModel> GetFreeAvailableProducts(IBaseOrder order, IEnumerable<string> productCodes)
        {
            var priceCategory = order.GetPriceCategory();
            var products = ModelFactoryBase.Instance.AllProducts.GetAllProducts().Where(p => IsAvailableForSelection(order, priceCategory, p.BaseProduct));
            var productCodeHashTable = new HashSet<string>(productCodes, StringComparer.InvariantCultureIgnoreCase);
            return products.Where(p => productCodeHashTable.Contains(p.BaseProduct.Num)).ToList();
        }

        private static bool IsAvailableForSelection(IBaseOrder order, IClientPriceCategory priceCategory, IProduct product)
        {
            var basePriceListDocument = ServiceFactory.Instance.PriceList.GetActiveBasePriceListDocument(product, null);
            // With no active base price list document, null is passed on as the price list id.
            var basePriceListId = basePriceListDocument == null ? (Guid?) null : basePriceListDocument.Id;

            // With the terminal menu enabled, the local terminal's section is used, falling back
            // to the default table's section. Otherwise the order's own section decides
            // availability.
            var currentSection = ServiceFactory.Instance.Config.Group.Current.UseTerminalMenu
                ? (ServiceFactory.Instance.LocalDevices.GetSectionForLocalTerminal()
                   ?? ServiceFactory.Instance.Orders.GetDefaultTable().GetSection())
                : order.RestaurantSection;

            return ServiceFactory.Instance.Products.IsAvailableForSelectionInOrder(
                product, currentSection, priceCategory, basePriceListId, order.IsFastFoodOrder());
        }

        public static void ShowFreeProductForOrderInBillWarning()
        {
            // Only an OK button is offered, and nothing is returned.
            ViewManager.MessageBox.ShowOk(Localization.FreeProductForOrderInBillWarning, Localization.Keyword,
                false);
        }
    }
}
