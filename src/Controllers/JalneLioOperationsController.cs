/*
 * Creates a new order holding one replenishment item for a given wallet and card identity, bills
 * it, and then navigates the UI to the cash page for that order. The public method checks the
 * payment system and replenishment product, locks a new order, builds the item and passes it to
 * CreateOrder. CreateOrder adds a guest, places the item, marks it as cooking and delivered, saves
 * the order and bills it. The public method owns the order lock: it is disposed on each early exit
 * after locking and on failure, and otherwise handed to a background UI callback that disposes it
 * after navigation.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Controllers
{
    using System;
    using Brarovo.Framework.Common;
    using Brarovo.CashServer.EntityBuilders.Orders;
    using Brarovo.CashServer.PaymentSystem.jalneLio.OrderItems;
    using Brarovo.CashServer.Services;
    using Brarovo.CashServer.Services.Core;
    using Brarovo.CashServer.Services.Data;
    using Brarovo.CashServer.Services.Extensions;
    using Brarovo.CashServer.Services.Helpers;
    using Brarovo.Front.Controllers.Core;
    using Brarovo.Front.Localization.Resources;
    using Brarovo.Front.Model;
    using CashServerServiceBuilders = Brarovo.CashServer.Services.EntityBuilders;
    using CashServerServices = Brarovo.CashServer.Services;

    internal class JalneLioOperationsController : Controller
    {
        #region Fields

        /// <summary>
        /// The single instance is created on first access through Instance.
        /// </summary>
        private static readonly LazyObject<JalneLioOperationsController> lazyInstance =
            new LazyObject<JalneLioOperationsController>(() => new JalneLioOperationsController());

        #endregion

        #region Properties

        public static JalneLioOperationsController Instance => lazyInstance.Value;

        #endregion

        #region Methods

        /// <summary>
        /// A null identity throws; every other failed check returns without creating an order, in
        /// one case after showing an error.
        /// </summary>
        public void CreateOrderWithReplenishProductAndNavigateToCashPage(
            JalneLioCardIdentity jalneLioCardIdentity,
            decimal replenishSum,
            Guid walletId)
        {
            if (jalneLioCardIdentity == null)
            {
                throw new ArgumentNullException(nameof(jalneLioCardIdentity));
            }

            if (!JalneLioCommon.CheckPaymentSystem())
            {
                return;
            }

            var paymentSystem = JalneLioCommon.GetJalneLioPaymentSystem();
            if (paymentSystem == null)
            {
                return;
            }

            var replenishProduct = paymentSystem.ReplenishProduct;
            // A replenishment product without a cooking place type stops the method before any
            // order is locked.
            if (replenishProduct.CookingPlaceType == null)
            {
                MessageBox.ShowError(JalneLioLocalResources.ReplenishmentProductCookingPlaceTypeNotSet);
                return;
            }

            var currentUser = Services.Users.ActiveSession.User;
            var lockedEntity = Services.Orders.GetNewOrder(currentUser, Services.Orders.TryGetDefaultOrderType());
            // When the lock fails, the token is disposed and nothing else happens.
            if (!lockedEntity.IsSuccessLock)
            {
                lockedEntity.Dispose();
                return;
            }

            try
            {
                var orderItemData = new JalneLioReplenishmentData(walletId, jalneLioCardIdentity);
                // One unit at a fixed price equal to replenishSum, so a sum of 500 gives an item
                // worth 500. It has no containers, and the replenishment data carries the wallet
                // id and card identity.
                var orderItem = new ServiceOrderItemBuilder(
                    Guid.NewGuid(),
                    replenishProduct,
                    false,
                    false,
                    ListExtensions.AsReadOnly(Array.Empty<IContainer>()),
                    null,
                    paymentSystem,
                    orderItemData)
                {
                    Amount = 1,
                    FixedPrice = replenishSum,
                    ItemSaleEventId = Guid.NewGuid(),
                    ItemCookingEventId = Guid.NewGuid(),
                    Category = replenishProduct.Category
                };

                CreateOrder(lockedEntity.Target, orderItem, currentUser, lockedEntity.LockedObjects);
            }
            catch
            {
                // Releases the order lock before rethrowing, so a failed build or bill leaves no
                // lock held.
                lockedEntity.Dispose();
                throw;
            }

            // On success the lock stays open until this background callback has refreshed the
            // orders and navigated to the order; the using block disposes it afterwards.
            UiDispatcher.ExecuteAsync(
                () =>
                {
                    using (lockedEntity)
                    {
                        ModelFactoryBase.Instance.UpdateOrders();
                        ViewManager.TryNavigateToCashPageOrBackSafe(lockedEntity.Target, true, false, false, lockedEntity.LockedObjects);
                    }
                },
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The steps run in a fixed order: the guest must exist before the item, because the item
        /// takes Guests[0].Id; cooking times are set after the item is added; the order is saved
        /// before billing, and both use the same lock token.
        /// </summary>
        private static void CreateOrder(
            CashServerServices.EntityBuilders.Orders.IBaseOrderBuilder orderBuilder,
            CashServerServices.EntityBuilders.Orders.IServiceOrderItemBuilder orderItem,
            CashServerServices.Data.IUser currentUser,
            CashServerServices.Data.LockInfo.ILockedObjectsToken token)
        {
            // Adds a guest with an empty name, which the item is then assigned to.
            Services.Orders.AddGuest(orderBuilder, string.Empty);

            var cookingPlaceType = orderItem.Dish.GetCookingPlaceType();
            orderItem.CookingPlaceType = cookingPlaceType;
            (orderItem.CookingPlace, orderItem.AdditionalCookingPlaces) = cookingPlaceType.GetCookingPlace(orderBuilder.RestaurantSection, orderItem.Dish);

            orderItem.GuestId = orderBuilder.Guests[0].Id;
            Services.Orders.AddItem(orderBuilder, orderItem);

            // A single timestamp is used for both the cooking start and the delivery time, and the
            // item goes into serve group 0.
            var cookingTime = DateTime.Now;
            orderItem.CookingStartTime = cookingTime;
            orderItem.ServeGroupNumber = 0;

            Services.Orders.SetCookingStarted(orderItem, cookingTime);
            Services.Orders.SetDeliverTime(orderItem, cookingTime);
            // сохраним данные в БД
            orderBuilder.ToBaseOrder().Save(token);

            // Bills with the silent background runner under the lock token held by the caller.
            Services.Orders.Bill(
                orderBuilder,
                currentUser,
                ServiceBackgroundRunner.Silent,
                token,
                null,
                null,
                null,
                true);
        }

        #endregion
    }
}
