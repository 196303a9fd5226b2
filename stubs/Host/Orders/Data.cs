// Stand-in for the host's data model roots (Brarovo.CashServer.Services.Data): users, cash register, session, products, customers.
using System;
using System.Collections.Generic;

namespace Brarovo.CashServer.Services.Data
{
    public interface IUser
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface ICashRegister
    {
        Guid Id { get; }

        int Number { get; }
    }

    public interface ICafeSession
    {
        Guid Id { get; }

        ICashRegister CashRegister { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }

        string Name { get; }

        string Num { get; }

        bool Deleted { get; }

        IProductCategory Category { get; }

        /// <summary>Where the product is cooked; null when not set up.</summary>
        ICookingPlaceType CookingPlaceType { get; }
    }

    public interface IProductCategory
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>A kind of kitchen (bar, hot shop); each restaurant section maps it to a cooking place.</summary>
    public interface ICookingPlaceType
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface ICookingPlace
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>A container (packaging) an order item is served in.</summary>
    public interface IContainer
    {
        Guid Id { get; }

        string Name { get; }
    }



    public interface IClientPriceCategory
    {
        Guid Id { get; }

        string Name { get; }
    }



    public interface ICheque
    {
    }

    /// <summary>A plain user of the stand-in.</summary>
    public sealed class User : IUser
    {
        public User(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }
    }

    /// <summary>A plain cash register of the stand-in.</summary>
    public sealed class CashRegister : ICashRegister
    {
        public CashRegister(Guid id, int number)
        {
            Id = id;
            Number = number;
        }

        public Guid Id { get; }

        public int Number { get; }
    }

    /// <summary>A plain cash session of the stand-in.</summary>
    public sealed class CafeSession : ICafeSession
    {
        public CafeSession(Guid id, ICashRegister cashRegister)
        {
            Id = id;
            CashRegister = cashRegister;
        }

        public Guid Id { get; }

        public ICashRegister CashRegister { get; }
    }

    /// <summary>A plain product (dish) of the stand-in.</summary>
    public sealed class Product : IProduct
    {
        public Product(Guid id, string num, string name, ICookingPlaceType cookingPlaceType = null, IProductCategory category = null)
        {
            Id = id;
            Num = num;
            Name = name;
            CookingPlaceType = cookingPlaceType;
            Category = category;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string Num { get; }

        public bool Deleted { get; set; }

        public IProductCategory Category { get; }

        public ICookingPlaceType CookingPlaceType { get; }
    }

    /// <summary>A plain named thing (cooking place type, cooking place, category, section ...).</summary>
    public sealed class NamedEntity : ICookingPlaceType, ICookingPlace, IProductCategory, IContainer
    {
        public NamedEntity(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }
    }
}
