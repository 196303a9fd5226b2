using System;

using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Самодиагностика компонента, инкапсулирующего работу с jalneLio.
    /// Состоит из распределённый по времени диагностических данных.
    /// </summary>
    public interface IDiagnosticData
    {
        IServerDiagnosticData GetServerDiagnosticData();
        /// <summary>
        /// Each counter is kept per time point and is sent and trimmed by
        /// UpdateLastSentTimeAndClearOldData.
        /// </summary>
        void IncreasePingErrorCount();
        void IncreasePromoCodeNotRecivedPrechequeCount(IBaseOrder order);
        void IncreaseSumForBonus(IBaseOrder order, decimal sum);
        void RegisterPaidOrder(IBaseOrder order);

        /// <summary>
        /// Pass the same clock value to both methods so the upload check and the trimming agree.
        /// </summary>
        bool NeedUploadFrontSelfDiagnosticInfoData(DateTime now);

        void UpdateLastSentTimeAndClearOldData(DateTime now);
    }
}
