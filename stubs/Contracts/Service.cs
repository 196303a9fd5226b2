// Stand-in for the loyalty service's contract assembly: the front service interface, as the plug-in calls it.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using jalneLio.Pos.Contracts.Exceptions;
using jalneLio.Service.Contracts.Front.CsOperations;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.Guests;
using jalneLio.Service.Contracts.Front.Data.PromoActions;
using jalneLio.Service.Contracts.Front.Exceptions;

namespace jalneLio.Service.Contracts.Front
{
    /// <summary>
    /// The loyalty service, reached directly or through the POS server. The plug-in turns every
    /// failure of a call into a JalneLioException and reads the three fault details declared on
    /// each operation, so each operation declares all three.
    /// </summary>
    [ServiceContract]
    public interface IJalneLioService
    {
        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        bool Ping(JalneLioPingRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioCardInfo AuthorizeUserFromTerminal(string number, UserSearchScope searchScope, string organizationId, Guid terminalId, string operatorName);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioCardInfo AuthorizePaymentFromTerminal(JalneLioRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioCardInfo GetDiscount(JalneLioRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioCardInfo UpdateOrder(JalneLioOrderInfo orderInfo);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioOperationResult Pay(JalneLioRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        void CancelPayment(JalneLioRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioOperationResult AddBonus(JalneLioRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioOperationResult RegisterPaidOrder(JalneLioOrderInfo orderInfo);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioOperationResult Abort(JalneLioAbortRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        void UnbindExternalId(JalneLioUnbindOrderRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioOperationResult RefillBalance(JalneLioRequestInfo request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        UserWallet[] GetUserWallets(string externalId, UserSearchScope searchScope, string organizationId);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioUserPhoto GetUserPhoto(string externalId, JalneLioExternalIdType externalIdType, string organizationId);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        void BindExternalId(JalneLioExternalIdBindingRequest request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        void ActivateExternalId(string code);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        PromoCodeRequestResult RequestPromoCodeForOrder(JalneLioOrderInfo orderInfo);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        KeywordActivationResult TryActivateKeyword(string externalId, JalneLioExternalIdType externalIdType, JalneLioOrderInfo orderInfo, string paymentCode);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        JalneLioMaxPaymentResult AssertMaximumPaymentSumForUser(JalneLioMaxPaymentRequest request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        CreateUserResult GetOrCreateUser(string organizationId, CreateUserRequest request);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        void RegisterOrderDividedByCashRegisters(OrderDividedByCashRegistersInfo info);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        FrontSettings GetFrontSettings(string organizationId);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        DeliverySettings GetDeliverySettings(string organizationId);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        void UploadFrontSelfDiagnosticInfoData(FrontSelfDiagnosticInfo info);

        [OperationContract]
        [FaultContract(typeof(JalneLioServiceFault))]
        [FaultContract(typeof(JalneLioServiceCardIssueLevelFault))]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        LogEventsResult LogEvents(PosEvent[] events);
    }
}

namespace jalneLio.Service.Contracts.Front.CsOperations
{
    /// <summary>
    /// Answer to IJalneLioService.LogEvents; the plug-in only checks ResultCode against "ok" and
    /// logs Message otherwise. The plug-in never names this type.
    /// </summary>
    [DataContract]
    public class LogEventsResult
    {
        [DataMember] public string ResultCode { get; set; }
        [DataMember] public string Message { get; set; }
    }
}
