// Stand-in for the host's discounts (Brarovo.CashServer.Services.Data.Discounts) and marketing campaigns (Brarovo.CashServer.Services.Data).
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services.Data.Orders;

namespace Brarovo.CashServer.Services.Data.Discounts
{
    /// <summary>A discount sum and the amount of a product it applies to.</summary>
    public sealed class DiscountSumAndAmount
    {
        public DiscountSumAndAmount(decimal discountSum, decimal discountAmount)
        {
            DiscountSum = discountSum;
            DiscountAmount = discountAmount;
        }

        public decimal DiscountSum { get; }

        public decimal DiscountAmount { get; }
    }

    public enum DiscountSource
    {
        Automatic,
        ExplicitlySpecified
    }

    public interface IDiscountType
    {
        Guid Id { get; }

        string Name { get; }

        string PrintableName { get; }
    }

    /// <summary>A discount put on an order.</summary>
    public interface IDiscountItem
    {
        Guid Id { get; }

        IDiscountType Type { get; }

        DiscountSource Source { get; }
    }

    /// <summary>A discount as applied to the order's items: the sums it takes off.</summary>
    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }

        decimal GetDiscountSum();

        decimal GetDiscountSumFor(IOrderEntry orderEntry);
    }

    /// <summary>The rounding of the order sum, applied as a discount.</summary>
    public interface IAppliedRoundSumDiscountItem : IAppliedDiscountItem
    {
    }

    /// <summary>The discounts of an order.</summary>
    public interface IDiscountsContainer
    {
        IReadOnlyList<IDiscountItem> Items { get; }

        /// <summary>Discount types the user switched off for the order.</summary>
        IReadOnlyList<IDiscountType> DisabledItems { get; }

        /// <summary>The applied discounts fixed when the order got its bill; empty before.</summary>
        IReadOnlyList<IAppliedDiscountItem> FixedAppliedDiscounts { get; }
    }

}

namespace Brarovo.CashServer.Data.Entities.CashServerEntities.Discounts
{
    using Brarovo.CashServer.Services.Data.Discounts;

    /// <summary>The host's discounts container of an order.</summary>
    public sealed class DiscountsContainer : IDiscountsContainer
    {
        private readonly List<IDiscountItem> items = new List<IDiscountItem>();
        private readonly List<IDiscountType> disabledItems = new List<IDiscountType>();
        private readonly List<IAppliedDiscountItem> fixedAppliedDiscounts = new List<IAppliedDiscountItem>();

        public IReadOnlyList<IDiscountItem> Items => items;

        public IReadOnlyList<IDiscountType> DisabledItems => disabledItems;

        public IReadOnlyList<IAppliedDiscountItem> FixedAppliedDiscounts => fixedAppliedDiscounts;

        public bool IsFixed { get; private set; }

        public void Add(IDiscountItem item)
        {
            items.Add(item ?? throw new ArgumentNullException(nameof(item)));
        }

        public bool Remove(IDiscountItem item)
        {
            return items.Remove(item);
        }

        public void Disable(IDiscountType type)
        {
            disabledItems.Add(type);
        }

        public void FixAppliedDiscounts(IEnumerable<IAppliedDiscountItem> appliedDiscounts)
        {
            fixedAppliedDiscounts.Clear();
            fixedAppliedDiscounts.AddRange(appliedDiscounts);
            IsFixed = true;
        }

        public void UnfixAppliedDiscounts()
        {
            fixedAppliedDiscounts.Clear();
            IsFixed = false;
        }
    }

}

namespace Brarovo.CashServer.Services.Data.Discounts
{
    /// <summary>A plain discount type.</summary>
    public sealed class DiscountType : IDiscountType
    {
        public DiscountType(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string PrintableName => Name;
    }

    /// <summary>A discount of a percent of each item's cost.</summary>
    public class PercentDiscountItem : IDiscountItem
    {
        public PercentDiscountItem(IDiscountType type, decimal percent, DiscountSource source)
        {
            Type = type;
            Percent = percent;
            Source = source;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public IDiscountType Type { get; }

        public DiscountSource Source { get; }

        public decimal Percent { get; }
    }

    /// <summary>A discount applied to an order: the sum it takes off each item.</summary>
    public sealed class AppliedDiscountItem : IAppliedDiscountItem
    {
        private readonly Dictionary<Guid, decimal> sums;

        public AppliedDiscountItem(IDiscountItem discount, IDictionary<Guid, decimal> sumsByOrderEntry)
        {
            Discount = discount;
            sums = new Dictionary<Guid, decimal>(sumsByOrderEntry);
        }

        public IDiscountItem Discount { get; }

        public decimal GetDiscountSum()
        {
            return sums.Values.Sum();
        }

        public decimal GetDiscountSumFor(IOrderEntry orderEntry)
        {
            decimal sum;
            return orderEntry != null && sums.TryGetValue(orderEntry.Id, out sum) ? sum : 0m;
        }
    }
}

namespace Brarovo.CashServer.Services.Data
{
    /// <summary>One operation (a discount line) of a marketing campaign.</summary>
    public sealed class DiscountMarketingCampaignOperation
    {
        public DiscountMarketingCampaignOperation(string name, decimal discount, string comment)
        {
            Name = name;
            Discount = discount;
            Comment = comment;
        }

        public string Name { get; }

        public decimal Discount { get; }

        public string Comment { get; }
    }

    /// <summary>A marketing campaign the loyalty system applied to an order.</summary>
    public sealed class DiscountMarketingCampaign
    {
        public DiscountMarketingCampaign(string name, decimal totalDiscount, string billComment, IReadOnlyList<DiscountMarketingCampaignOperation> operations)
        {
            Name = name;
            TotalDiscount = totalDiscount;
            BillComment = billComment;
            Operations = operations ?? new List<DiscountMarketingCampaignOperation>();
        }

        public string Name { get; }

        public decimal TotalDiscount { get; }

        public string BillComment { get; }

        public IReadOnlyList<DiscountMarketingCampaignOperation> Operations { get; }

        /// <summary>The discount a campaign gives on one product.</summary>
        public sealed class ProductDiscountInfo
        {
            public ProductDiscountInfo(decimal discount, decimal amount)
            {
                Discount = discount;
                Amount = amount;
            }

            public decimal Discount { get; }

            public decimal Amount { get; }
        }
    }

    /// <summary>The campaigns collected for an order (model of the host's CollectJalneLioDiscountMarketingCampaigns event).</summary>
    public sealed class DiscountMarketingCampaignsCollection
    {
        public DiscountMarketingCampaignsCollection(IBaseOrder order)
        {
            Order = order;
        }

        public IBaseOrder Order { get; }

        public IReadOnlyList<DiscountMarketingCampaign> Campaigns { get; set; }

        public decimal TotalDiscount { get; set; }
    }
}
