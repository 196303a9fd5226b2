// Stand-in for the host's external payment type contracts (Brarovo.CashServer.Services.Data.Payment) and order lock tokens (.LockInfo).
using System;

namespace Brarovo.CashServer.Services.Data.Payment
{
    public enum TransactionType
    {
        CARD,
        CREDIT
    }

    /// <summary>Data an external payment type keeps with a payment item it created.</summary>
    public interface IExternalPaymentItemAdditionalData
    {
    }

    /// <summary>The payment logic an external payment system registers for its non-cash payment types.</summary>
    public interface IExternalNonCashPaymentType
    {
        TransactionType TransactionType { get; }

        IPaymentItem CreatePaymentItem(Guid id, INonCashPaymentType basePaymentType);

        IPaymentItem CreatePaymentItem(Guid id, INonCashPaymentType basePaymentType, IExternalPaymentItemAdditionalData additionalData);

        IExternalPaymentItemAdditionalData GetAdditionalData(IPaymentItem paymentItem);

        bool CanProcessReturnWithoutOrder();

        void ProcessReturnWithoutOrder(INonCashPaymentType basePaymentType, decimal sum, ICashRegister cashRegister, IUser cashier, Action<string> changeProgressBarMessage);
    }
}

namespace Brarovo.CashServer.Services.Data.LockInfo
{
    /// <summary>Proof that the holder has locked the objects (orders) it edits.</summary>
    public interface ILockedObjectsToken
    {
        Guid Id { get; }
    }

    /// <summary>A plain lock token.</summary>
    public sealed class LockedObjectsToken : ILockedObjectsToken
    {
        public Guid Id { get; } = Guid.NewGuid();
    }
}
