// Stand-in for the host's order and data extension methods (Brarovo.CashServer.Services.Extensions).
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Deliveries;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.Orders;

namespace Brarovo.CashServer.Services.Extensions
{
    public static class OrderExtensions
    {
        public static IEnumerable<IPaymentItem> GetPaymentItems(this IBaseOrder order)
        {
            return order.Payments;
        }

        /// <summary>The sum paid before the bill (prepayments).</summary>
        public static decimal GetPrepaySum(this IBaseOrder order)
        {
            return order.Payments.Where(p => p.Prepay).Sum(p => p.Sum);
        }

        public static bool IsBanquetOrder(this IBaseOrder order)
        {
            return (order as ICommonOrder)?.IsBanquet == true;
        }

        public static bool IsFastFoodOrder(this IBaseOrder order)
        {
            return (order as ICommonOrder)?.IsFastFood == true;
        }

        public static bool IsSelfService(this IDeliveryOrder order)
        {
            return order.Delivery?.IsSelfService == true;
        }

        public static IRestaurantSection GetSection(this ITable table)
        {
            return table.Section;
        }

        public static IClientPriceCategory GetPriceCategory(this IBaseOrder order)
        {
            return order.PriceCategory;
        }

        public static bool IsDeleted(this IOrderEntry orderEntry)
        {
            return orderEntry.Deleted;
        }

        /// <summary>The product lines with the lines included into them (modifiers), depth first.</summary>
        public static IEnumerable<IDishOrderEntry> WithIncludedChildren(this IEnumerable<IOrderEntry> orderEntries)
        {
            foreach (var entry in orderEntries.OfType<IDishOrderEntry>())
            {
                foreach (var included in WithChildren(entry))
                {
                    yield return included;
                }
            }
        }

        /// <summary>The stand-in keeps only prices with VAT included.</summary>
        public static bool IsVatIncluded(this IDishOrderEntry orderEntry, IBaseOrder order)
        {
            return true;
        }

        private static IEnumerable<IDishOrderEntry> WithChildren(IDishOrderEntry entry)
        {
            yield return entry;
            foreach (var child in entry.Children ?? Array.Empty<IDishOrderEntry>())
            {
                if (child.Deleted)
                {
                    continue;
                }

                foreach (var included in WithChildren(child))
                {
                    yield return included;
                }
            }
        }
    }

    public static class DiscountExtensions
    {
        public static decimal GetDiscountSumFor(this IEnumerable<IAppliedDiscountItem> appliedDiscounts, IOrderEntry orderEntry)
        {
            return appliedDiscounts.Sum(d => d.GetDiscountSumFor(orderEntry));
        }
    }

    public static class PaymentExtensions
    {
        /// <summary>True for the loyalty system's payment system.</summary>
        public static bool IsJalneLio(this IPaymentSystem paymentSystem)
        {
            return paymentSystem != null && string.Equals(paymentSystem.Name, PaymentSystemNames.JalneLio, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for a non-cash type (or a configurable type over one) of the loyalty system.</summary>
        public static bool IsJalneLio(this IPaymentType paymentType)
        {
            var baseType = (paymentType as IConfigurablePaymentType)?.BasePaymentType ?? paymentType;
            return (baseType as INonCashPaymentType)?.PaymentSystem.IsJalneLio() == true;
        }
    }

    public static class CustomerExtensions
    {
        public static ICustomerEntity GetCustomer(this IDelivery delivery)
        {
            return delivery.Customer;
        }

        public static IStreet GetStreet(this IAddress address)
        {
            return address.Street;
        }

        public static IPhone GetMainPhone(this ICustomer customer)
        {
            return customer.Phones?.FirstOrDefault(p => p.IsMain) ?? customer.Phones?.FirstOrDefault();
        }

        public static IEmail GetMainEmail(this ICustomer customer)
        {
            return customer.Emails?.FirstOrDefault(e => e.IsMain) ?? customer.Emails?.FirstOrDefault();
        }
    }
}
