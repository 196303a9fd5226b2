/*
 * Wraps calls to the loyalty service behind one process-wide object: InitInstance builds the
 * caller and the operations storage, and InitEntityDependentServices must then run to create the
 * monitoring service and the operations manager that several methods depend on. Requests reach the
 * service in two ways. Some are sent at once through the caller's Execute or ExecuteAction. Others
 * (bonuses, paid orders, cancellations, aborts, unbinding, order updates) are handed to the
 * operations manager, which is given the caller and a factory for read-write data contexts on the
 * operations storage. Ping keeps availability flags that IsJalneLioAvailable reports and that the
 * operations manager polls through Instance.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;

	using global::jalneLio.Pos.Contracts.Services;
	using global::jalneLio.Service.Contracts.Front;
	using global::jalneLio.Service.Contracts.Front.Data;
	using global::jalneLio.Service.Contracts.Front.Data.Guests;
	using global::jalneLio.Service.Contracts.Front.Data.PromoActions;
	using global::jalneLio.Service.Contracts.Front.Exceptions;

	using log4net;

	using Brarovo.CashServer.PaymentSystem.jalneLio.Async;
	using Brarovo.CashServer.PaymentSystem.jalneLio.Discounts;
	using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
	using Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring;
	using Brarovo.CashServer.PaymentSystem.jalneLio.Payment;
	using ExternalCardInformation = Brarovo.CashServer.PaymentSystem.jalneLio.Payment.ExternalCardInformation;
	using Brarovo.CashServer.PaymentSystem.jalneLio.Utils;
	using Brarovo.CashServer.Services;
	using Brarovo.CashServer.Services.Data;
	using Brarovo.CashServer.Services.Data.Orders;
	using Brarovo.Framework.Common;

	/// <summary>
	/// Обертка для вызова методов сервиса лояльности.
	/// </summary>
	/// <remarks>Singleton</remarks>
	internal sealed class JalneLioServiceFacade : IDisposable
	{
		#region Instantiation

		/// <summary>
		/// One logger shared by every instance; it is static, so it exists before InitInstance
		/// runs.
		/// </summary>
		private static readonly log4net.ILog Log = Brarovo.Framework.Common.LogFactory.Instance.GetLogger<JalneLioServiceFacade>();

		/// <summary>
		/// Settings subscription created in InitEntityDependentServices; it stays null until then,
		/// which is why Dispose null-checks it.
		/// </summary>
		private IDisposable jalneLioSettingsSubscriber;
		/// <summary>
		/// Local operations database. It is created in the constructor and supplies fresh
		/// read-write data contexts to both the monitoring service and the operations manager
		/// through delegates.
		/// </summary>
		private readonly JalneLioOperationsStorage operationsStorage;
		/// <summary>
		/// Shared by the caller and by GetUserPhotoTask and Ping, which open channels from it
		/// directly.
		/// </summary>
		private JalneLioChannelFactory channelFactory;
		private JalneLioCaller caller;
		/// <summary>
		/// Null until InitEntityDependentServices runs; every method that forwards to it needs that
		/// call first.
		/// </summary>
		private OperationsManager operationsManager;
		/// <summary>
		/// Also null until InitEntityDependentServices; Authorize with request info, Pay and
		/// InitOperationsManager use it.
		/// </summary>
		private MonitoringService monitoringService;
		/// <summary>
		/// Last main-service ping result. It starts false and is written only by InitJalneLioCaller
		/// and Ping, so the service counts as unavailable until the first successful ping.
		/// </summary>
		private bool isServiceAvailable;
		/// <summary>
		/// Guards Ping with Monitor.TryEnter, so a ping that starts while another runs is skipped
		/// instead of queued.
		/// </summary>
		private readonly object pingSyncObj = new object();

        /// <summary>
        /// Returns the cached result of the last Ping, not a live check.
        /// </summary>
        public bool IsJalneLioAvailable()
        {
            return this.isServiceAvailable;
        }

        /// <summary>
        /// Without a POS server this is the main-service flag. With one, only the caller's
        /// PosServerIsAvailable flag, also set by Ping, is reported, and the main-service state is
        /// not consulted.
        /// </summary>
        public bool IsPosServerOrMainServerIfNotCachedAvailable()
        {
            if (!JalneLioConfig.UsePosServer)
            {
                return this.IsJalneLioAvailable();
            }

            return this.caller.PosServerIsAvailable;
        }

        public MonitoringService GetMonitoringService()
        {
            return this.monitoringService;
        }

        /// <summary>
        /// Builds the singleton, which opens the operations storage and may back it up. Monitoring
        /// and queued operations stay unavailable until InitEntityDependentServices is called on
        /// Instance.
        /// </summary>
        public static void InitInstance()
        {
            Instance = new JalneLioServiceFacade();
		}

        /// <summary>
        /// Does nothing when no instance exists; otherwise disposes it and clears Instance so a
        /// later InitInstance starts fresh.
        /// </summary>
        public static void ReleaseInstance()
        {
            if (Instance != null)
            {
                Instance.Dispose();
                Instance = null;
            }
        }

        /// <summary>
        /// Null before InitInstance and after ReleaseInstance. The operations manager's
        /// availability delegate reads through this property rather than through the object that
        /// built it.
        /// </summary>
        public static JalneLioServiceFacade Instance { get; private set; }

        #endregion

        #region Construction

        /// <summary>
        /// The caller is created before the storage, and the backup check runs last because it
        /// needs the storage to exist.
        /// </summary>
        private JalneLioServiceFacade()
		{
			this.InitJalneLioCaller();
			this.operationsStorage = new JalneLioOperationsStorage();
			this.BackupAndRecreateOperationsDbIfNeeded();
		}

		/// <summary>
		/// Builds the caller on top of its own channel factory and resets availability, so a new
		/// caller is never reported as available before a ping.
		/// </summary>
		private void InitJalneLioCaller()
		{
			this.channelFactory = new JalneLioChannelFactory();
			this.caller = new JalneLioCaller(this.channelFactory);

			this.isServiceAvailable = false;
		}

		/// <summary>
		/// The data context is passed as a factory, so the monitoring service opens a new
		/// read-write context each time it needs one instead of sharing a single context.
		/// </summary>
		private void InitMonitoringService()
		{
			this.monitoringService = new MonitoringService(
				() => this.operationsStorage.GetDataContext(Brarovo.CashServer.Data.AccessMode.ReadWrite),
				this.caller,
				JalneLioConfig.OrganizationId);
		}

		/// <summary>
		/// Timing for the operations manager: queue check every minute, one second between chains,
		/// ten seconds after an error. The synchronous wait uses the configured OperationTimeout,
		/// or ten seconds when none is set. For example, a null OperationTimeout gives
		/// SyncWaitTimeout = 00:00:10.
		/// </summary>
		private void InitOperationsManager()
		{
			var operationTimeout = JalneLioFrontConfig.Instance.OperationTimeout;

			var context = new OperationsManagerContext
				              {
					              Caller = this.caller,
					              CheckTimerPeriod = TimeSpan.FromMinutes(1),
					              PauseBetweenChains = TimeSpan.FromSeconds(1),
					              PauseOnError = TimeSpan.FromSeconds(10),
					              SyncWaitTimeout = operationTimeout ?? TimeSpan.FromSeconds(10),
					              IsServiceAvailable = () => Instance.IsJalneLioAvailable(),
					              GetDataContext = () => this.operationsStorage.GetDataContext(Brarovo.CashServer.Data.AccessMode.ReadWrite)
				              };
			// The monitoring service is passed in here, so InitMonitoringService must already have
			// run; InitEntityDependentServices keeps that order.
			this.operationsManager = new OperationsManager(context, this.monitoringService);
		}

		/// <summary>
		/// Second stage of initialization, run after InitInstance: it subscribes to loyalty
		/// settings changes and then creates monitoring before the operations manager that depends
		/// on it.
		/// </summary>
		public void InitEntityDependentServices()
		{
            // Each settings change event is passed on with only its entity; the returned
            // subscription is kept so Dispose can end it.
            this.jalneLioSettingsSubscriber = ServiceFactory.Instance.ServerEntities.GetObserverableFor<JalneLioSettings>().Subscribe(
                                                 jalneLioSettingsChangedEventArgs => this.JalneLioSettingsChanged(jalneLioSettingsChangedEventArgs.Entity));

            this.InitMonitoringService();
            this.InitOperationsManager();
		}

        /// <summary>
        /// When the storage is not empty and every stored request is completed, the database is
        /// backed up and replaced by an empty one. If any request is still pending, the storage is
        /// kept so those requests are not lost.
        /// </summary>
        private void BackupAndRecreateOperationsDbIfNeeded()
        {
            bool operationDbBackupNeeded;

            // The check uses its own short-lived context, which is disposed before the backup step
            // runs.
            using (var dataContext = this.operationsStorage.GetDataContext(Brarovo.CashServer.Data.AccessMode.ReadWrite))
            {
                operationDbBackupNeeded = dataContext.IsNotEmptyAndAllRequestsAreCompleted();
            }

            Log.Debug($"Operations Db backup needed: {operationDbBackupNeeded}");

            if (this.operationsStorage is not null && operationDbBackupNeeded)
            {
                this.operationsStorage.BackupExistingAndCreateEmpty();
            }
        }

        /// <summary>
        /// Lets callers observe each finished queued request together with its response. It
        /// forwards to the operations manager, so it needs InitEntityDependentServices first.
        /// </summary>
        public IDisposable SubscribeToOperationComplete(
            Action<EventArgsWithResult<IJalneLioRequest, JalneLioResponse>> observer)
        {
            return this.operationsManager.Subscribe(observer);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Ends the settings subscription first, then releases the channel factory, operations
        /// manager, storage and monitoring. The members created only in the second initialization
        /// stage are null-checked.
        /// </summary>
        public void Dispose()
        {
            this.jalneLioSettingsSubscriber?.Dispose();
            this.jalneLioSettingsSubscriber = null;

            this.channelFactory.Dispose();
            this.operationsManager?.Dispose();
            this.operationsStorage.Dispose();
            this.monitoringService?.Dispose();
        }

        #endregion

        /// <summary>
        /// Events whose entity has no RelatedType are ignored. Otherwise the current configuration
        /// is logged and the caller is flagged; Ping calls CheckSettingsChanged on the caller
        /// before it pings the POS server.
        /// </summary>
        private void JalneLioSettingsChanged(JalneLioSettings jalneLioSettings)
        {
            if (jalneLioSettings.RelatedType is null)
            {
                return;
            }

            // Only the password length is written to the log, never the password.
            Log.Debug("Solvonor settings changed. Address: " + JalneLioConfig.JalneLioServiceAddress + ", " +
                $"timeout: [{JalneLioFrontConfig.Instance.OperationTimeout}, " +
                "login: " + JalneLioConfig.OrganizationId + ", " +
                $"passwordLength: {JalneLioConfig.Password.NullSafeLength()}");

            this.caller.SettingsChanged = true;
        }
        #region jalneLio

        /// <summary>
        /// Sent at once through the caller rather than queued. The organization id is written into
        /// the caller's order info object before the call.
        /// </summary>
        public PromoCodeRequestResult GetNewPromoCode(JalneLioOrderInfo orderInfo)
        {
            if (orderInfo == null)
            {
                throw new ArgumentNullException(nameof(orderInfo));
            }

            Log.Debug(
                $"orderSum: {orderInfo.FullSum}, orderId: {orderInfo.OrderId}");

            orderInfo.OrganizationExternalId = JalneLioConfig.OrganizationId;

            var response = this.caller.Execute(
                posService => posService.RequestPromoCodeForOrder(orderInfo));

            Log.Debug("Response: " + LogUtils.ToLogString(response));

            return response;
        }

        /// <summary>
        /// Returns null for missing user data. The balance is supplied separately because the
        /// contract user data does not carry it.
        /// </summary>
        private static JalneLioUserData GetUserData(global::jalneLio.Service.Contracts.Front.Data.JalneLioUserData userData, decimal balance)
        {
            if (userData == null)
            {
                return null;
            }

            return new JalneLioUserData
                       {
                           Birthday = userData.Birthday,
                           FirstVisit = userData.FirstVisit,
                           FullName = userData.FullName,
                           HasPhoto = userData.HasPhoto,
                           VisitsCount = userData.VisitsCount,
                           LoginEntryId = userData.LoginEntryId,
                           Balance = balance
                       };
        }
        /// <summary>
        /// Runs on the thread pool and opens its own service channel through InternalExecute
        /// instead of going through Execute. The token is also given to Task.Run, so a token
        /// cancelled before the task starts means the request is never made.
        /// </summary>
        public Task<JalneLioUserPhoto> GetUserPhotoTask(JalneLioCardIdentity jalneLioCardIdentity, CancellationToken cancel)
        {
            if (jalneLioCardIdentity == null)
            {
                throw new ArgumentNullException(nameof(jalneLioCardIdentity));
            }

            // Cancellation is checked after the channel is opened and before the photo request.
            // Once the request has been sent it is not interrupted. The caller closes the channel,
            // or aborts it on failure.
            return Task.Run(() =>
                this.caller.InternalExecute(() => this.channelFactory.GetNewJalneLioServiceChannel(), jalneLioServiceChannel =>
                {
                    cancel.ThrowIfCancellationRequested();

                    return jalneLioServiceChannel.GetUserPhoto(
                        jalneLioCardIdentity.ExternalId,
                        jalneLioCardIdentity.ExternalIdType,
                        JalneLioConfig.OrganizationId);
                }), cancel);
        }

        /// <summary>
        /// Sent at once, not queued. The card number is sent as a Track2 identity, Sum and FullSum
        /// are both the given amount, the order Guid is sent as a string, and OpenTime is local
        /// time.
        /// </summary>
        public JalneLioOperationResult Replenish(
            string cardNumber,
            decimal sum,
            Guid orderId,
            Guid walletId)
        {
            Log.Debug($"cardNumber: {cardNumber}, sum: {sum}, order: {orderId}");

            var request = new JalneLioRequestInfo
            {
                CardExternalId = cardNumber,
                CardExternalIdType = JalneLioExternalIdType.CardTrack2,
                Sum = sum,
                FullSum = sum,
                OrderId = orderId.ToString(),
                OrganizationExternalId = JalneLioConfig.OrganizationId,
                WalletId = walletId,
                OpenTime = DateTime.Now
            };

            var response = this.caller.Execute(posService => posService.RefillBalance(request));

            Log.Debug("Response: " + LogUtils.ToLogString(response));

            return response;
        }

        /// <summary>
        /// Only externalId is checked for null; the organization id is passed as a separate
        /// argument rather than set on a request.
        /// </summary>
        public UserWallet[] GetUserWallets(string externalId, UserSearchScope searchScope)
        {
            if (externalId == null)
            {
                throw new ArgumentNullException(nameof(externalId));
            }

            Log.Debug(
                $"externalId: {externalId}, searchScope: {searchScope}");

            var response = this.caller.Execute(
                posService => posService.GetUserWallets(externalId, searchScope, JalneLioConfig.OrganizationId));

            Log.Debug("Response: " + LogUtils.ToLogString(response));

            return response;
        }

        /// <summary>
        /// Links a Track2 card number to a phone number in one synchronous call with no result.
        /// </summary>
        public void BindPhoneNumberAndCard(string cardNumber, string phoneNumber)
        {
            Log.Debug("cardNumber: " + cardNumber + ", phoneNumber: " + phoneNumber);

            var request = new JalneLioExternalIdBindingRequest
                              {
                                  ExternalId = cardNumber,
                                  ExternalIdType = JalneLioExternalIdType.CardTrack2,
                                  PhoneNumber = phoneNumber,
                                  OrganizationExternalId = JalneLioConfig.OrganizationId
                              };

            this.caller.ExecuteAction(posService => posService.BindExternalId(request));
        }

        /// <summary>
        /// Registers a guest by phone alone: the phone number is both the external id and the phone
        /// field, typed as PhoneNumber.
        /// </summary>
        public void BindNewCustomer(string phoneNumber)
        {
            Log.Debug($"phoneNumber: {phoneNumber}");

            var request = new JalneLioExternalIdBindingRequest
                              {
                                  ExternalIdType = JalneLioExternalIdType.PhoneNumber,
                                  PhoneNumber = phoneNumber,
                                  ExternalId = phoneNumber,
                                  OrganizationExternalId = JalneLioConfig.OrganizationId
                              };

            this.caller.ExecuteAction(posService => posService.BindExternalId(request));
        }

        /// <summary>
        /// Runs in one of two modes. With no request info it looks up a guest by number and
        /// requires a search scope. With request info it authorizes a payment, fills terminal,
        /// operator and organization on that object, and records the call as a Checkin monitoring
        /// event. The session check comes before the search-scope check.
        /// </summary>
        private JalneLioCard Authorize(string number, UserSearchScope? searchScope, JalneLioRequestInfo requestInfo)
        {
            Log.Debug($"number: {number}, searchScope: {searchScope}, requestInfo: {requestInfo}");

            // Both authorization calls send the operator's name, so an operator session is
            // required. Without one, a JalneLioException with the OperatorNotAuthorized reason is
            // thrown.
            if (ServiceFactory.Instance.Users.ActiveSession is null)
            {
                throw new JalneLioException(Brarovo.Front.Localization.Resources.JalneLioLocalResources.OperatorNotAuthorized)
                    {
                        FaultReason = JalneLioFaultReason.JalneLioOperatorNotAuthorized
                    };
            }

            // Terminal id from the cash server configuration, sent with both kinds of
            // authorization.
            Guid terminalId = ServiceFactory.Instance.Config.CashServerConfig.TerminalId;
            var operatorName = ServiceFactory.Instance.Users.ActiveSession.User.Name;

            JalneLioCardInfo card;

            if (requestInfo == null)
            {
                if (searchScope == null)
                {
                    throw new ArgumentNullException(nameof(searchScope));
                }

                // Lookup mode; searchScope was checked for null just above, so Value is safe to
                // read here.
                card = this.caller.Execute(posService => posService.AuthorizeUserFromTerminal(number, searchScope.Value, JalneLioConfig.OrganizationId, terminalId, operatorName));
            }
            else
            {
                // The caller's request object is changed in place before it is sent.
                requestInfo.TerminalId = terminalId;
                requestInfo.OperatorName = operatorName;
                requestInfo.OrganizationExternalId = JalneLioConfig.OrganizationId;

                // Goes through monitoringService, so this mode needs InitEntityDependentServices
                // to have run.
                card = this.monitoringService.LogEvent(() => this.caller.Execute(posService => posService.AuthorizePaymentFromTerminal(requestInfo)), PosEventType.Checkin, requestInfo, "Authorize");
            }

            Log.Debug("Response: " + LogUtils.ToLogString(card));

            // For lookups by phone, login or e-mail, the returned card identity is replaced by the
            // number the guest entered, together with the matching external id type, so later
            // calls use the same identifier. Numbers that start with the jalneLioEvtazo prefix
            // keep the identity the service returned.
            if (!(number != null && number.StartsWith("jalneLioEvtazo")) && card != null
                && searchScope != null && (searchScope.Value == UserSearchScope.RegisteredUserPhoneNumber
                    || searchScope.Value == UserSearchScope.ByLogin || searchScope.Value == UserSearchScope.ByEmail))
            {
                card.CardExternalIdType = searchScope.Value.ToJalneLioExternalIdType();
                card.CardExternalId = number;
            }

            // A null card from the service becomes a null result instead of an exception.
            return GetJalneLioCard(card);
        }

		/// <summary>
		/// Passes a null number and a null scope, so the identity replacement in Authorize never
		/// applies to payment authorization.
		/// </summary>
		public JalneLioCard AuthorizePayment(JalneLioRequestInfo requestInfo)
		{
			if (requestInfo == null)
			{
				throw new ArgumentNullException(nameof(requestInfo));
			}

			return this.Authorize(null, null, requestInfo);
        }

        /// <summary>
        /// Always lookup mode, because no request info is passed.
        /// </summary>
        public JalneLioCard GetCardInfoForNumber(string number, UserSearchScope searchScope)
        {
            return this.Authorize(number, searchScope, null);
        }

        /// <summary>
        /// A null card info gives a null card; ConvertToJalneLioCard instead throws on null.
        /// </summary>
        public static JalneLioCard GetJalneLioCard(JalneLioCardInfo cardInfo)
        {
            return cardInfo != null ? ConvertToJalneLioCard(cardInfo) : null;
        }

        /// <summary>
        /// Builds the local card model. Missing campaigns or payment items stay null rather than
        /// becoming empty lists, and any discount info is turned into a kind plus a percent or sum
        /// by GetDiscountInfo.
        /// </summary>
        public static JalneLioCard ConvertToJalneLioCard(JalneLioCardInfo cardInfo)
        {
            if (cardInfo is null)
            {
                throw new ArgumentNullException(nameof(cardInfo));
            }

            List<DiscountMarketingCampaign> discountMarketingCampaigns = null;

            if (cardInfo.DiscountMarketingCampaigns is not null)
            {
                // Each campaign is copied with its name, total, bill comment and its operations,
                // each operation keeping its own name, discount and comment.
                discountMarketingCampaigns = cardInfo.DiscountMarketingCampaigns
                    .Select(campaign => new DiscountMarketingCampaign(campaign.Name, campaign.TotalDiscount, campaign.BillComment, campaign.Operations.Select(op => new DiscountMarketingCampaignOperation(op.Name, op.Discount, op.Comment)).ToList())).ToList();
            }

            // Each payment item keeps its type code, sum and received flag; external card details
            // are wrapped only when the item has them.
            var payments = cardInfo.PaymentItems?.Select(x => new BraratroPaymentItem
            {
	            Code = x.PaymentTypeCode,
	            Sum = x.Sum,
	            ExternalCardInformation = x.ExternalCardInformation is not null ? new ExternalCardInformation(x.ExternalCardInformation) : null,
	            IsReceived = x.IsReceived
            }).ToList();

            // The card balance is passed through NormalizeSumForJalneLio, while GetUserData
            // receives the unnormalized CurrentBalance.
            return new JalneLioCard(
                new JalneLioCardIdentity(cardInfo.CardExternalId, cardInfo.CardExternalIdType),
                cardInfo.CurrentBalance.NormalizeSumForJalneLio(),
                cardInfo.PaymentSum,
                cardInfo.PrintableComment,
                cardInfo.PromoCode,
                cardInfo.MaxPaymentPercent,
                cardInfo.RequiredChequeSum,
                cardInfo.MinBalanceForPayment,
                cardInfo.AllowPaymentWithoutPhoto,
                GetUserData(cardInfo.UserData, cardInfo.CurrentBalance),
                GetDiscountInfo(cardInfo),
                cardInfo.GetDiscountSums(),
                discountMarketingCampaigns,
                cardInfo.MaxPaymentSum,
                cardInfo.HidePayBonusesConfirmationDialog,
                cardInfo.IsPaymentDisabled,
                payments,
                cardInfo.DiscountCodes,
                cardInfo.OrderSum);
        }

        /// <summary>
        /// Sent at once with the code as given; the code is written to the debug log.
        /// </summary>
        public void ActivateExternalId(string code)
        {
            Log.Debug($"code: {code}");

            this.caller.ExecuteAction(posService => posService.ActivateExternalId(code));
        }

        /// <summary>
        /// Queued through the operations manager rather than sent directly; the organization id is
        /// set on the request first.
        /// </summary>
        public JalneLioOperationResult AddBonus(JalneLioRequestInfo request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Log.Debug($"Request: {request}");

            request.OrganizationExternalId = JalneLioConfig.OrganizationId;

            var response = this.operationsManager.AddBonus(request);

            Log.Debug("Response: " + LogUtils.ToLogString(response));

            return response;
        }

        /// <summary>
        /// Also queued through the operations manager, with the organization id written into the
        /// request.
        /// </summary>
        public JalneLioOperationResult RegisterPaidOrder(JalneLioOrderInfo request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Log.Debug($"Request: {request}");

            request.OrganizationExternalId = JalneLioConfig.OrganizationId;

            var response = this.operationsManager.RegisterPaidOrder(request);

            Log.Debug("Response: " + LogUtils.ToLogString(response));

            return response;
        }

        /// <summary>
        /// Requires an active operator session, because the user name is read without a null check,
        /// and an OrderId that parses as a Guid. Queued operations for the order must finish before
        /// the payment is sent directly and recorded as a Pay event. A non-finalizable payment
        /// fault queues an unbind for the order before the fault is rethrown.
        /// </summary>
        public JalneLioOperationResult Pay(JalneLioRequestInfo request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Log.Debug($"Request: {request}");

            request.OrganizationExternalId = JalneLioConfig.OrganizationId;
            request.TerminalId = ServiceFactory.Instance.Config.CashServerConfig.TerminalId;
            request.OperatorName = ServiceFactory.Instance.Users.ActiveSession.User.Name;

            // Parsed before the try block, so a malformed OrderId throws here and never reaches
            // the unbind handling below.
            var orderId = new Guid(request.OrderId);

            try
            {
                // A false result stops the payment with a message that includes the current number
                // of scheduled requests.
                if (!this.operationsManager.WaitForAllOrderOperationsCompleted(orderId))
                {
                    throw new JalneLioException(string.Format(Brarovo.Front.Localization.Resources.JalneLioLocalResources.PaymentFailedByOperationsQueueBusy, this.operationsManager.ScheduledRequestsCount));
                }

                var additionalInfo = new RequestAdditionalInformation
                {
                    OrderNumber = request.Number
                };

                // Unlike the other queued order operations, the payment itself goes straight to
                // the service, with the order number attached as additional information.
                var response = this.monitoringService.LogEvent(
                    () => this.caller.Execute(posService => posService.Pay(request), additionalInfo),
                    PosEventType.Pay,
                    request,
                    "Pay");

                Log.Debug("Response: " + LogUtils.ToLogString(response));

                return response;
            }
            catch (JalneLioException e)
            {
                // Only this fault reason triggers the unbind; every JalneLioException is rethrown
                // with its original stack.
                if (e.FaultReason == JalneLioFaultReason.JalneLioCannotFinalizeNonFinalizablePayment)
                {
                    this.Unbind(orderId);
                }

                throw;
            }
        }

        /// <summary>
        /// Queued through the operations manager with the order number attached; the result is only
        /// logged, not returned.
        /// </summary>
        public void CancelPayment(JalneLioRequestInfo request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Log.Debug($"Request: {request}");

            request.OrganizationExternalId = JalneLioConfig.OrganizationId;

            var additionalInfo = new RequestAdditionalInformation
                                     {
                                         OrderNumber = request.Number
                                     };

            var result = this.operationsManager.CancelPayment(request, additionalInfo);

            Log.Debug("Response: " + LogUtils.ToLogString(result));
        }

        /// <summary>
        /// A null order id returns null without contacting the service. Otherwise an order cancel
        /// is queued with the order number, which is 0 when the order entity is not found.
        /// </summary>
        public JalneLioOperationResult Abort(Guid? orderId)
        {
            Log.Debug($"orderId: {orderId}");

            if (orderId == null)
            {
                return null;
            }

            var orderNumber = GetOrderNumber(orderId.Value);

            var request = new JalneLioAbortRequestInfo
                              {
                                  OrderId = orderId.Value.ToString(),
                                  OrganizationExternalId = JalneLioConfig.OrganizationId
                              };

            var additionalInfo = new RequestAdditionalInformation { OrderNumber = orderNumber };

            var response = this.operationsManager.CancelOrder(request, additionalInfo);

            Log.Debug("Response: " + LogUtils.ToLogString(response));

            return response;
        }

        /// <summary>
        /// Queues an unbind for the order with no result; Pay also uses it after a non-finalizable
        /// payment fault.
        /// </summary>
        public void Unbind(Guid orderId)
        {
            Log.Debug($"orderId: {orderId}");

            var orderNumber = GetOrderNumber(orderId);

            var request = new JalneLioUnbindOrderRequestInfo
                              {
                                  OrderId = orderId.ToString(),
                                  OrganizationExternalId = JalneLioConfig.OrganizationId
                              };

            var additionalInfo = new RequestAdditionalInformation { OrderNumber = orderNumber };

            this.operationsManager.UnbindOrder(request, additionalInfo);
        }

        /// <summary>
        /// Returns 0 when the order is not among the front entities.
        /// </summary>
        private static int GetOrderNumber(Guid orderId) => ServiceFactory.Instance.FrontEntities.TryGet<IBaseOrderEntity>(orderId)?.Number ?? 0;

        /// <summary>
        /// Sent at once and needs an active operator session; a null card from the service becomes
        /// null.
        /// </summary>
        public JalneLioCard GetDiscount(JalneLioRequestInfo request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Log.Debug($"Request: {request}");

            request.OrganizationExternalId = JalneLioConfig.OrganizationId;
            request.TerminalId = ServiceFactory.Instance.Config.CashServerConfig.TerminalId;
            request.OperatorName = ServiceFactory.Instance.Users.ActiveSession.User.Name;

            var card = this.caller.Execute(posService => posService.GetDiscount(request));

            Log.Debug("Response: " + LogUtils.ToLogString(card));

            return GetJalneLioCard(card);
        }

        /// <summary>
        /// Queued through the operations manager; the returned card info is converted, or null when
        /// none comes back.
        /// </summary>
        public JalneLioCard UpdateOrder(JalneLioOrderInfo request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Log.Debug($"Request: {request}");

            request.OrganizationExternalId = JalneLioConfig.OrganizationId;

            var card = this.operationsManager.UpdateOrder(request);

            Log.Debug("Response: " + LogUtils.ToLogString(card));

            return GetJalneLioCard(card);
        }

        /// <summary>
        /// Skips entirely while another ping is running, so the flags and error counter stay
        /// untouched. With a POS server, settings changes are applied and the POS configuration
        /// channel is pinged first. A failure there only clears the POS flag, and the main service
        /// is still pinged.
        /// </summary>
        public void Ping()
        {
            if (!Monitor.TryEnter(this.pingSyncObj))
            {
                return;
            }

            try
            {
                // Copies the caller reference once, so the POS and main pings below use the same
                // caller object.
                JalneLioCaller localCaller = this.caller;

                if (JalneLioConfig.UsePosServer)
                {
                    try
                    {
                        localCaller.CheckSettingsChanged();

                        // Pings through a fresh POS configuration channel; reaching the end of the
                        // delegate means success, so true is stored.
                        localCaller.PosServerIsAvailable = localCaller.InternalExecute(
                            this.channelFactory.GetNewPosConfigurationChannel,
                            service =>
                            {
                                service.Ping();
                                return true;
                            });
                    }
                    catch (Exception e)
                    {
                        localCaller.PosServerIsAvailable = false;
                        Log.ErrorFormat("Ping error: {0}", e.Message);
                    }
                }

                // The main-service ping result becomes the availability flag; any exception here
                // sets it to false in the catch below.
                this.isServiceAvailable = localCaller.Execute(
                    service => service.Ping(new JalneLioPingRequestInfo()));

                Log.Debug($"Ping result: PosServerIsAvailable={localCaller.PosServerIsAvailable} JalneLioIsAvailable={IsJalneLioAvailable()}");
            }
            catch (Exception e)
            {
                this.isServiceAvailable = false;

                Log.ErrorFormat("Ping error: {0}", e.Message);
            }
			finally
			{
				// One ping error is counted whenever the main service ends up unavailable, whether
				// through an exception or a false ping result.
				if (!this.IsJalneLioAvailable())
				{
                    DiagnosticDataService.Instance.IncreasePingErrorCount();
				}

                // Released in finally, so the next Ping can enter even after an exception.
                Monitor.Exit(this.pingSyncObj);
            }
        }

        /// <summary>
        /// Uploads yesterday's counters. For example, now = day 10 at 14:00 gives statisticDate =
        /// day 9 at 00:00, and the counters stored under that date are sent. The diagnostic data is
        /// read inside the delegate, when the caller runs it. Last-sent time and old data are
        /// updated only after the upload call returns without throwing.
        /// </summary>
        public void UploadFrontSelfDiagnosticInfoData(DateTime now)
        {
            Log.Debug("Upload front self test data for server");

            this.caller.ExecuteAction(service =>
                {
                    var statisticDate = now.AddDays(-1).Date;
                    var diagnosticData = DiagnosticDataService.Instance.GetServerDiagnosticData();

                    // A date with no entry leaves the out value at 0, so missing statistics are
                    // sent as zero.
                    diagnosticData.PromoCodeNotRecivedPrechequeCount.TryGetValue(statisticDate, out int promoCodeCount);
                    diagnosticData.PaidOrdersCount.TryGetValue(statisticDate, out int paidOrdersCount);
                    diagnosticData.PingErrors.TryGetValue(statisticDate, out int pingErrorsCount);
                    diagnosticData.SumForBonus.TryGetValue(statisticDate, out decimal sumForBonus);

                    var frontSelfDiagnosticInfo = new FrontSelfDiagnosticInfo
                                                      {
                                                          CrmOrganizationId =
                                                              ServiceFactory.Instance.License.GetCrmOrganizationId(),
                                                          NotRecivedPrechequePromoCodeCount = promoCodeCount,
                                                          OrganizationExternalId = JalneLioConfig.OrganizationId,
                                                          PaidOrdersCount = paidOrdersCount,
                                                          PingErrorsCount = pingErrorsCount,
                                                          StatisticDate = statisticDate,
                                                          SumForBonus = sumForBonus,
                                                          QueueSize = this.operationsManager.ScheduledRequestsCount,
                                                          IsMainCash = ServiceFactory.Instance.MainCash.IsMainCash,
                                                          ComputerName = Environment.MachineName
                                                      };

                    service.UploadFrontSelfDiagnosticInfoData(frontSelfDiagnosticInfo);
                    DiagnosticDataService.Instance.UpdateLastSentTimeAndClearOldData(now.Date);
                });
        }

        /// <summary>
        /// Sent at once and needs an active operator session. Organization, terminal and operator
        /// are written into the given order info, and only a masked external id is logged.
        /// </summary>
        public KeywordActivationResult TryActivateKeyword(JalneLioCardIdentity jalneLioCardIdentity, JalneLioOrderInfo orderInfo, string paymentCode)
        {
            if (jalneLioCardIdentity == null)
            {
                throw new ArgumentNullException(nameof(jalneLioCardIdentity));
            }

            if (orderInfo == null)
            {
                throw new ArgumentNullException(nameof(orderInfo));
            }

            orderInfo.OrganizationExternalId = JalneLioConfig.OrganizationId;
            orderInfo.TerminalId = ServiceFactory.Instance.Config.CashServerConfig.TerminalId;
            orderInfo.OperatorName = ServiceFactory.Instance.Users.ActiveSession.User.Name;

            Log.Debug("externalId: " + JalneLioCommon.GetMaskedCardNumber(jalneLioCardIdentity.ExternalId));

            var result = this.caller.Execute(posService => posService.TryActivateKeyword(jalneLioCardIdentity.ExternalId, jalneLioCardIdentity.ExternalIdType, orderInfo, paymentCode));

            Log.Debug("Response: " + LogUtils.ToLogString(result));

            return result;
        }

        /// <summary>
        /// Sends the source order id with one entry per generated order id. Any failure, including
        /// a null id sequence rejected by Select, is logged and rethrown unchanged.
        /// </summary>
        public void RegisterOrderDividedByCashRegisters(Guid sourceOrderId, IEnumerable<Guid> generatedOrdersIds)
        {
            try
            {
                Log.Debug($"orderId: {sourceOrderId}");

                var generatedOrders = generatedOrdersIds.Select(
                    orderId => new OrderDividedByCashRegistersGeneratedOrder
                                   {
                                       ExternalOrderId = orderId
                                   }).ToArray();

                var info = new OrderDividedByCashRegistersInfo
                               {
                                   ExternalOrderId = sourceOrderId,
                                   GeneratedOrders = generatedOrders
                               };

                this.caller.ExecuteAction(service => service.RegisterOrderDividedByCashRegisters(info));
            }
            catch (Exception e)
            {
                Log.Error("RegisterOrderDividedByCashRegisters failed", e);
                throw;
            }
        }

        /// <summary>
        /// Returns null when the card has no discount info; throws on a null card.
        /// </summary>
        private static JalneLioDiscountInfo GetDiscountInfo(JalneLioCardInfo cardInfo)
        {
            if (cardInfo == null)
            {
                throw new ArgumentNullException(nameof(cardInfo));
            }

            if (cardInfo.DiscountInfo == null)
            {
                return null;
            }

            // An Auxiliary discount is given as a sum (Absolute), any other type as a percent. Ratio is a fraction and
            // Percent is scaled from it: a ratio of 0.15 gives 15.
            return new JalneLioDiscountInfo
                       {
                           Kind =
                               cardInfo.DiscountInfo.Type == DiscountType.Auxiliary
                                   ? DiscountKind.Absolute
                                   : DiscountKind.Percent,
                           Name = cardInfo.DiscountInfo.Name,
                           Percent = cardInfo.DiscountInfo.Ratio * 100,
                           Sum = cardInfo.DiscountInfo.Sum
                       };
        }

        /// <summary>
        /// This request type carries the organization in JalneLioOrganizationId, which is set
        /// before the call is sent at once.
        /// </summary>
        public JalneLioMaxPaymentResult AssertMaximumPaymentSumForUser(JalneLioMaxPaymentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            Log.Debug("Request: " + LogUtils.ToLogString(request));

            request.JalneLioOrganizationId = JalneLioConfig.OrganizationId;

            var response = this.caller.Execute(
                    posService => posService.AssertMaximumPaymentSumForUser(request));

            Log.Debug("Response: " + LogUtils.ToLogString(response));

            return response;
        }

        /// <summary>
        /// Sent at once, with the organization id passed as an argument rather than set on the
        /// request.
        /// </summary>
        public CreateUserResult GetOrCreateUser(CreateUserRequest userInfo)
        {
            if (userInfo == null)
            {
                throw new ArgumentNullException(nameof(userInfo));
            }

            Log.Debug("Request: " + LogUtils.ToLogString(userInfo));

            var response = this.caller.Execute(posService => posService.GetOrCreateUser(JalneLioConfig.OrganizationId, userInfo));

            Log.Debug("Response: " + LogUtils.ToLogString(response));

            return response;
        }

        /// <summary>
        /// Fetched from the service on every call; nothing is cached here.
        /// </summary>
        public global::jalneLio.Service.Contracts.Front.Data.FrontSettings GetFrontSettings()
        {
            Log.Debug("GetFrontSettings");

            return this.caller.Execute(service => service.GetFrontSettings(JalneLioConfig.OrganizationId));
        }

        /// <summary>
        /// Also fetched on every call, with the same organization id argument.
        /// </summary>
        public global::jalneLio.Service.Contracts.Front.Data.DeliverySettings GetDeliverySettings()
        {
            Log.Debug("GetDeliverySettings");

            return this.caller.Execute(service => service.GetDeliverySettings(JalneLioConfig.OrganizationId));
        }

        /// <summary>
        /// Read from the operations manager, so it needs InitEntityDependentServices first.
        /// </summary>
        public DateTime? GetScheduledRequestsOldestUncompletedDate()
        {
            return this.operationsManager.ScheduledRequestsOldestUncompletedDate;
        }

        #endregion
    }
}
