namespace Brarovo.CashServer.PaymentSystem.jalneLio.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Json;
    using System.Text;

    using global::jalneLio.Service.Contracts.Front.Data;

    using log4net;

    using Brarovo.CashServer.Services;
    using Brarovo.CashServer.Services.Data;
    using Brarovo.CashServer.Services.Data.Deliveries;
    using Brarovo.CashServer.Services.Data.Discounts;
    using Brarovo.CashServer.Services.Data.Orders;
    using Brarovo.CashServer.Services.Data.PriceList;
    using Brarovo.CashServer.Services.EntityBuilders.Orders;
    using Brarovo.CashServer.Services.Extensions;
    using Brarovo.Framework.Common;

    using OrderType = global::jalneLio.Service.Contracts.Front.Data.JalneLioOrderType;
    using DeliveryType = global::jalneLio.Service.Contracts.Front.Data.DeliveryType;
    using Delivery = global::jalneLio.Service.Contracts.Front.Data.Delivery;
    using IDelivery = Brarovo.CashServer.Services.Data.IDelivery;
    using IStreet = Brarovo.CashServer.Services.Data.IStreet;
    using Street = global::jalneLio.Service.Contracts.Front.Data.Street;
    using City = global::jalneLio.Service.Contracts.Front.Data.City;
    using Region = global::jalneLio.Service.Contracts.Front.Data.Region;

    /// <summary>
    /// Provides auxiliary methods for working with orders.
    /// </summary>
    internal static class BaseOrderExtensions
    {
        /// <summary>
        /// The log.
        /// </summary>
        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(BaseOrderExtensions));

        /// <summary>
        /// Automatically adds or updates braratro.net bonus item of the order. 
        /// Can be used for bonus items manual editing, because this method automatically synchronizes braratro.net item with braratro.net bonus card.
        /// </summary>
        /// <param name="orderBuilder">The order.</param>
        /// <param name="jalneLioCardIdentity">The braratro.net card identity.</param>
        public static void AddOrUpdateJalneLioBonus(this IBaseOrderBuilder orderBuilder, JalneLioCardIdentity jalneLioCardIdentity)
        {
            if (orderBuilder == null)
            {
                throw new ArgumentNullException(nameof(orderBuilder));
            }

            if (jalneLioCardIdentity == null)
            {
                throw new ArgumentNullException(nameof(jalneLioCardIdentity));
            }

            // At the moment only one braratro.net bonus card is supported.
            var braratroCardItem = new JalneLioBonus(jalneLioCardIdentity);

            // Remove previous braratro.net card items.
            orderBuilder.BonusItems.OfType<JalneLioBonus>().ToList().ForEach(i => orderBuilder.BonusItems.Remove(i));
            // Any earlier loyalty bonus items are removed first, so the order only ever holds the
            // one item created from the given card identity.
            orderBuilder.BonusItems.Add(braratroCardItem);

            Log.Debug($"Bonus Item '{braratroCardItem.Name}' type '{braratroCardItem.GetType()}' was updated automatically.");
        }

        /// <summary>
        /// Determines whether collection of bonus items contains braratro.net bonus.
        /// </summary>
        /// <param name="bonusItems">The bonus items.</param>
        /// <returns>
        ///   <c>true</c> if collection of bonus items contains braratro.net bonus; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasJalneLioBonus(this IEnumerable<BaseBonusItem> bonusItems)
        {
            if (bonusItems == null)
            {
                throw new ArgumentNullException(nameof(bonusItems));
            }

            // Only the loyalty bonus type is counted; other bonus items on the order do not affect
            // the result.
            return bonusItems.OfType<JalneLioBonus>().Any();
        }

        /// <summary>
        /// Get an braratro.net bonus from a collection of bonus items.
        /// </summary>
        /// <param name="bonusItems">The bonus items.</param>
        /// <returns>The braratro.net bonus.</returns>
        public static JalneLioBonus GetJalneLioBonus(this IEnumerable<BaseBonusItem> bonusItems)
        {
            if (bonusItems == null)
            {
                throw new ArgumentNullException(nameof(bonusItems));
            }

            // SingleOrDefault returns null when there is no loyalty bonus and throws when there is
            // more than one, which relies on AddOrUpdateJalneLioBonus keeping at most one.
            return bonusItems.OfType<JalneLioBonus>().SingleOrDefault();
        }

        /// <summary>
        /// Determines whether the specified order contains any bonus, other than braratro.net.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <returns>
        ///   <c>true</c> if the specified order has other than braratro.net bonuses; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasOtherThanJalneLioBonuses(this IBaseOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            return order.BonusItems.Any(b => !(b is JalneLioBonus));
        }

        /// <summary>
        /// Creates info about braratro.net order from specified front order.
        /// </summary>
        /// <param name="order">The front order.</param>
        /// <param name="jalneLioPaymentType">Payment type of braratro.net payment.</param>
        /// <returns>Information about braratro.net order.</returns>
        public static JalneLioOrderInfo CreateJalneLioOrderInfo(this IBaseOrder order, IPaymentType jalneLioPaymentType)
        {
            // The point of sale is looked up from the order id; use the overload that takes
            // pointOfSaleId when the caller already has it.
            return order.CreateJalneLioOrderInfo(jalneLioPaymentType, JalneLioPluginContext.PointOfSaleService.GetPointOfSale(order.Id));
        }

        /// <summary>
        /// Creates info about braratro.net order from specified front order.
        /// </summary>
        /// <param name="order">The front order.</param>
        /// <param name="jalneLioPaymentType">Payment type of braratro.net payment.</param>
        /// <param name="pointOfSaleId">Effective point of sale identifier.</param>
        /// <returns>Information about braratro.net order.</returns>
        public static JalneLioOrderInfo CreateJalneLioOrderInfo(this IBaseOrder order, IPaymentType jalneLioPaymentType, Guid? pointOfSaleId)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var result = order.ToJalneLioOrderInfo(jalneLioPaymentType, pointOfSaleId);

            // The banquet check comes before the type casts, so a banquet order is reported as
            // Banquet even if it is also a common or delivery order.
            if (order.IsBanquetOrder())
            {
                result.OrderType = OrderType.Banquet;

                return result;
            }

            var commonOrder = order as ICommonOrder;
            if (commonOrder != null)
            {
                result.OrderType = commonOrder.IsFastFoodOrder() ? OrderType.FastFoodOrder : OrderType.Order;
                return result;
            }

            // An order that is neither common nor delivery keeps whatever order type the new info
            // object starts with.
            var deliveryOrder = order as IDeliveryOrder;
            if (deliveryOrder != null)
            {
                result.OrderType = OrderType.Delivery;
                var delivery = deliveryOrder.Delivery;
                result.Delivery = new Delivery
                {
                    DeliveryDate = delivery.DeliverTime,
                    DeliveryType = deliveryOrder.IsSelfService() ? DeliveryType.SelfService : DeliveryType.Delivery,
                    ExternalId = delivery.Id,
                    SourceKey = order.OriginName,
                    MarketingSource = delivery.MarketingSource?.Name,
                };

                if (delivery.Address != null)
                {
                    result.Delivery.AddressBuilding = delivery.Address.Building;
                    result.Delivery.AddressFlat = delivery.Address.Flat;
                    result.Delivery.AddressHouse = delivery.Address.House;
                    result.Delivery.Entrance = delivery.Address.Entrance;
                    result.Delivery.Doorphone = delivery.Address.Doorphone;
                    result.Delivery.Floor = delivery.Address.Floor;

                    // Street and city are read without a null check, so an address is expected to
                    // always resolve to a street with a city; the region is optional.
                    var street = delivery.Address.GetStreet();

                    result.Delivery.AddressStreet = new Street
                    {
                        Id = street.Id,
                        Name = street.Name,
                    };

                    result.Delivery.AddressCity = new City { Id = street.City.Id, Name = street.City.Name };
                    if (delivery.Address.Region != null)
                    {
                        result.Delivery.AddressRegion = new Region { Id = delivery.Address.Region.Id, Name = delivery.Address.Region.Name };
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates JalneLioOrderInfo object based on current order for selected payment type.
        /// </summary>
        /// <param name="order">The front order.</param>
        /// <param name="jalneLioPaymentType">Payment type of braratro.net payment.</param>
        /// <param name="pointOfSaleId">Effective point of sale identifier.</param>
        /// <returns>Represents filled with information JalneLioOrderInfo object.</returns>
        private static JalneLioOrderInfo ToJalneLioOrderInfo(this IBaseOrder order, IPaymentType jalneLioPaymentType, Guid? pointOfSaleId)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var result = new JalneLioOrderInfo();
            FillJalneLioOrderInfoFromOrder(result, order, jalneLioPaymentType, pointOfSaleId);

            return result;
        }

        public static JalneLioRequestInfo ToJalneLioRequestInfo(this IBaseOrder order, IPaymentType jalneLioPaymentType, string externalId, JalneLioExternalIdType externalIdType)
        {
            // Same as the overload below, with the point of sale looked up from the order id.
            return order.ToJalneLioRequestInfo(jalneLioPaymentType, externalId, externalIdType, JalneLioPluginContext.PointOfSaleService.GetPointOfSale(order.Id));
        }

        public static JalneLioRequestInfo ToJalneLioRequestInfo(this IBaseOrder order, IPaymentType jalneLioPaymentType, string externalId, JalneLioExternalIdType externalIdType, Guid? pointOfSaleId)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var result = new JalneLioRequestInfo();
            FillJalneLioOrderInfoFromOrder(result, order, jalneLioPaymentType, pointOfSaleId);
            // The card identity fields are set after the shared fill step, so they are not
            // overwritten by it.
            result.CardExternalId = externalId;
            result.CardExternalIdType = externalIdType;

            return result;
        }

        /// <summary>
        /// Shared by order info and request info so both describe the order the same way. Only the
        /// first table and the last fiscal cheque number are sent; the cast to int? makes an empty
        /// list give null rather than 0.
        /// </summary>
        private static void FillJalneLioOrderInfoFromOrder(JalneLioOrderInfo orderInfo, IBaseOrder order, IPaymentType jalneLioPaymentType, Guid? pointOfSaleId)
        {
            orderInfo.OrderId = order.Id.ToString();
            orderInfo.ParentOrderId = order.GroupOrderInfo?.OrderId.ToString("D");
            orderInfo.FullSum = ServiceFactory.Instance.Orders.GetResultSum(order);
            orderInfo.Items = GetJalneLioOrderItems(order, jalneLioPaymentType).ToList();
            orderInfo.RestarauntSectionName = order.RestaurantSection.Name;
            // Tables.First is read without a null check, so the order must have at least one
            // table.
            orderInfo.TableNumber = order.Tables.First.Num;
            orderInfo.Number = order.Number;
            orderInfo.FiscalChequeNumber = order.FiscalChequeNumbers.Cast<int?>().LastOrDefault();
            orderInfo.GuestsCount = order.InitialGuestsAmount;
            orderInfo.WaiterName = order.Waiter?.Name;
            orderInfo.CashierName = order.CloseInfo?.Cashier?.Name;
            orderInfo.OpenTime = order.OpenTime;
            orderInfo.PrechequeTime = order.PrechequeTime;
            orderInfo.CloseTime = order.CloseInfo?.CloseTime;
            orderInfo.LegalEntityCode = pointOfSaleId?.ToString("D");
            orderInfo.PrepaySum = order.GetPrepaySum();
        }

        /// <summary>
        /// Gets braratro.net order items.
        /// </summary>
        /// <param name="order">The order.</param>
        /// <param name="jalneLioPaymentType">Payment type of braratro.net payment.</param>
        /// <returns>List of respective braratro.net order items.</returns>
        internal static JalneLioOrderItem[] GetJalneLioOrderItems(this IBaseOrder order, IPaymentType jalneLioPaymentType)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // Discounts and prices are fetched once for the whole order and shared by every item,
            // instead of being recalculated per item.
            var appliedDiscounts = ServiceFactory.Instance.Discounts.ApplyOrGetFixedDiscounts(order).ToArray();
            var orderPrices = ServiceFactory.Instance.PriceList.CalculateOrGetFixedPriceInfos(order);

            // Deleted items are skipped before their included children are expanded, so a deleted
            // item's children are not sent either.
            return order.Items.Where(i => !i.IsDeleted())
                               .WithIncludedChildren()
                               .Select(i => CreateJalneLioOrderItem(i, appliedDiscounts, order, jalneLioPaymentType, orderPrices))
                               .ToArray();
        }

        private static bool? IsIncompatibleWithProduct(IPaymentType jalneLioPaymentType, IProduct dish)
        {
            if (dish == null)
            {
                throw new ArgumentNullException(nameof(dish));
            }

            // Null means there is no loyalty payment type to check against, so compatibility is
            // unknown.
            return jalneLioPaymentType?.IsIncompatibleWithProduct(dish);
        }

        /// <summary>
        /// Create an instance of braratro.net order item.
        /// </summary>
        /// <param name="orderEntry">The order item.</param>
        /// <param name="appliedDiscounts">The applied discounts for the order.</param>
        /// <param name="order">The order.</param>
        /// <param name="jalneLioPaymentType">Payment type of braratro.net payment.</param>
        /// <param name="orderPrices">The prices of the order items.</param>
        /// <returns>An instance of braratro.net order item.</returns>
        private static JalneLioOrderItem CreateJalneLioOrderItem(IDishOrderEntry orderEntry, ICollection<IAppliedDiscountItem> appliedDiscounts, IBaseOrder order, IPaymentType jalneLioPaymentType, IOrderPrices orderPrices)
        {
            if (orderEntry == null)
            {
                throw new ArgumentNullException(nameof(orderEntry));
            }

            if (appliedDiscounts == null)
            {
                throw new ArgumentNullException(nameof(appliedDiscounts));
            }

            var item = new JalneLioOrderItem
                       {
                           Id = orderEntry.Id,
                           Amount = orderEntry.Amount,
                           ProductCode = orderEntry.Dish.Num,
                           ProductName = orderEntry.Dish.Name,
                           ProductCategory = orderEntry.Category?.Name,
                           CanBePayedWithJalneLio = IsIncompatibleWithProduct(jalneLioPaymentType, orderEntry.Dish) == null ? null : !IsIncompatibleWithProduct(jalneLioPaymentType, orderEntry.Dish),
                           FixedPrice = orderPrices[orderEntry].Price,
                       };

            if (orderEntry is IRootOrderItem rootOrderItem)
            {
                if (rootOrderItem is ICookingOrderItem cookingItem)
                {
                    item.Comment = cookingItem.Comment?.Comment;
                }

                item.PrintTime = rootOrderItem.PrintTime;
            }

            decimal discountSum = 0, extraChargeSum = 0;
            // A negative discount sum is an extra charge. It is added to the extra charge as a
            // positive value, so both totals stay non-negative; for example -30 gives an extra
            // charge of 30.
            foreach (var appliedDiscount in appliedDiscounts)
            {
                var currDiscSum = appliedDiscount.GetDiscountSumFor(orderEntry);
                if (currDiscSum >= 0)
                {
                    discountSum += currDiscSum;
                }
                else
                {
                    extraChargeSum -= currDiscSum;
                }
            }

            item.Discount = discountSum;
            item.Extracharge = extraChargeSum;

            // When VAT is not included in the price, the excluded VAT is added so that Sum holds
            // the full amount the guest pays for the item.
            if (!orderEntry.IsVatIncluded(order))
            {
                item.Sum = orderPrices[orderEntry].Cost + ServiceFactory.Instance.Orders.GetExcludedVatSumForOrderEntry(orderEntry, order, appliedDiscounts, orderPrices);
                // Unlike Discount, this subtracts the net discount for the entry, so extra charges
                // raise SumAfterDiscount.
                item.SumAfterDiscount = item.Sum - appliedDiscounts.GetDiscountSumFor(orderEntry);
            }
            else
            {
                item.Sum = orderPrices[orderEntry].Cost;
                item.SumAfterDiscount = item.Sum - appliedDiscounts.GetDiscountSumFor(orderEntry);
            }

            return item;
        }

        /// <summary>
        /// Returns order's sum to calculate bonuses (e.g. not including sum of payments by braratro.net).
        /// </summary>
        /// <param name="order">Order to calculate bonuses of.</param>
        /// <returns>Order's sum to calculate bonuses.</returns>
        public static decimal GetOrderSumForBonus(this IBaseOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var orderSum = ServiceFactory.Instance.Orders.GetResultSum(order);
            var payments = order.Payments;
            // This is the amount paid over the order total, which is the change given. For
            // example, payments of 1000 on a 900 order give 100.
            var sumFromPayments = payments.Sum(pi => pi.Sum) - orderSum;
            var applicablePaymentTypes = JalneLioConfig.ApplicablePaymentTypes;
            var jalneLioPaymentSum = payments.Where(p => applicablePaymentTypes.Contains(p.Type)).Sum(p => p.Sum);
            // Change is handed out in cash, so it is taken off only when cash is one of the
            // applicable payment types. For example, 1000 paid in cash on a 900 order gives a
            // bonus sum of 900.
            return jalneLioPaymentSum - (applicablePaymentTypes.Any(pt => pt is CashPaymentType) ? sumFromPayments : 0);
        }

        /// <summary>
        /// Returns JSON information about applied discounts.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <returns>JSON with applied discounts information.</returns>
        public static string GetAppliedDiscountsInfoJson(this IBaseOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var discountsInfo = order.Discounts.FixedAppliedDiscounts
                                      .Select(appliedDiscount => new FrontDiscountInfo
                                                                 {
                                                                     DiscountTypeName = appliedDiscount.Discount.Type.Name,
                                                                     Sum = appliedDiscount.GetDiscountSum()
                                                                 })
                                      .ToArray();
            // The serializer writes UTF-8 JSON to the stream, so the stream is rewound to the
            // start before the reader reads it back as text.
            var ser = new DataContractJsonSerializer(typeof(FrontDiscountInfo[]));
            using (var strm = new MemoryStream())
            using (var sr = new StreamReader(strm, Encoding.UTF8))
            {
	            ser.WriteObject(strm, discountsInfo);
	            strm.Position = 0;
	            return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns new promo code for order; returns null if promo code is unavailable.
        /// </summary>
        /// <param name="order">Order.</param>
        /// <param name="pointOfSaleId">Effective point of sale identifier.</param>
        /// <returns>New promo code or null.</returns>
        public static string GetJalneLioPromoCode(this IBaseOrder order, Guid? pointOfSaleId)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // The loyalty payment type is taken from the order's payments or a default, so item
            // compatibility matches the current payment.
            var jalneLioOrderInfo = order.ToJalneLioOrderInfo(JalneLioCommon.GetPaymentTypeFromOrderOrDefault(order.GetPaymentItems()), pointOfSaleId);
            return JalneLioServiceFacade.Instance.GetNewPromoCode(jalneLioOrderInfo)?.PromoCode;
        }
    }
}
