// Stand-in for the host's delivery orders, deliveries, addresses and customers (Brarovo.CashServer.Services.Data, .Data.Deliveries).
using System;
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.CashServer.Services.EntityBuilders.Orders;

namespace Brarovo.CashServer.Services.Data
{
    public interface INamedEntity
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface ICity : INamedEntity
    {
    }

    public interface IRegion : INamedEntity
    {
    }

    public interface IMarketingSource : INamedEntity
    {
    }

    public interface IStreet : INamedEntity
    {
        ICity City { get; }
    }

    public interface IAddress
    {
        IStreet Street { get; }

        IRegion Region { get; }

        string House { get; }

        string Building { get; }

        string Flat { get; }

        string Entrance { get; }

        string Floor { get; }

        string Doorphone { get; }
    }

    public interface IPhone
    {
        string Number { get; }

        bool IsMain { get; }
    }

    public interface IEmail
    {
        string Value { get; }

        bool IsMain { get; }
    }

    public interface ICustomer
    {
        Guid Id { get; }

        string Name { get; }

        string Surname { get; }

        string Comment { get; }

        string CardNumber { get; }

        IReadOnlyList<IPhone> Phones { get; }

        IReadOnlyList<IEmail> Emails { get; }

        /// <summary>The company (counteragent) the customer is linked to, or null.</summary>
        ICounteragent LinkedCounteragent { get; }
    }

    public interface ICounteragent : INamedEntity
    {
    }

    public interface ICustomerEntity : ICustomer
    {
    }

    /// <summary>The delivery data of a delivery order.</summary>
    public interface IDelivery
    {
        Guid Id { get; }

        DateTime DeliverTime { get; }

        string Phone { get; }

        bool IsSelfService { get; }

        IAddress Address { get; }

        IMarketingSource MarketingSource { get; }

        ICustomerEntity Customer { get; }
    }
}

namespace Brarovo.CashServer.Services.Data.Deliveries
{
    public interface IDeliveryOrder : IBaseOrder
    {
        IDelivery Delivery { get; }
    }

    public interface IDeliveryOrderEntity : IDeliveryOrder, IBaseOrderEntity
    {
        new IDeliveryOrderBuilder Builder { get; }
    }
}
