/*
 * Pays an order with a jalneLio bonus card through the cash server's card payment pipeline.
 * Initialize binds a card in one of two ways: delivery and pickup orders go through the wizard
 * (CollectPreliminaryData), and other orders go through the card popup and
 * JalneLioOperations.ProcessCard. PerformTransaction then sends a pay request to
 * JalneLioServiceFacade, and PerformStorningTransaction cancels it using the same external
 * transaction id. CompleteOrderTransaction writes the card details into the order transaction. The
 * card identity, Sum and discount breakdown are shared across these steps. The static
 * JalneLioPluginContext editing context is set only around the service or wizard calls in
 * ValidateSum and CollectPreliminaryData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jalneLio.Service.Contracts.Front;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.Guests;
using jalneLio.Service.Contracts.Front.Exceptions;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.CashServer.Services.ExceptionExtenders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Localization.Resources;
using Order = Brarovo.Data.Order;
using ExternalCardInformation = Brarovo.CashServer.PaymentSystem.jalneLio.Payment.ExternalCardInformation;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.PaymentSystem.jalneLio.Discounts;
using Brarovo.CashServer.PaymentSystem.JalneLio;
using Brarovo.CashServer.PaymentSystem.jalneLio.Cheque;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Helpers;
using Brarovo.CashServer.PaymentSystem.jalneLio.Payment;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Framework.Common.CardProcessor.Cards;
using Brarovo.CashServer.PaymentSystem.jalneLio.Utils;

namespace Brarovo.CashServer.PaymentSystem.jalneLio {

    /// <summary>
    /// Системный тип оплаты для оплаты из стола. Служит для оплаты бонусной картой jalneLio
    /// </summary>
    public sealed class JalneLioPaymentItem : CardPaymentItem<JalneLioTransaction>, IJalneLioPaymentItem 
    {
        /// <summary>
        /// Card type name written into the order transaction when no external card information was
        /// supplied.
        /// </summary>
        private const string JalneLioCardTypeName = "jalneLio";

        /// <summary>
        /// Promo code sent as PromoCode in both the pay and the storno request; it is null when the
        /// constructor did not receive one.
        /// </summary>
        private readonly string code;

        /// <summary>
        /// Filled from the Pay result and only read by the storno debug log line.
        /// </summary>
        private Guid operationId;

        /// <summary>
        /// When present, its card number, type and owner company take the place of the jalneLio
        /// identity in CompleteOrderTransaction.
        /// </summary>
        private readonly ExternalCardInformation externalCardInformation;

        /// <summary>
        /// Legacy total discount, set only by the obsolete constructor; TotalDiscountSum takes it
        /// before the per-dish breakdown, falling back to zero when both are null.
        /// </summary>
        private readonly decimal? discount;

        /// <summary>
        /// Per-dish discount breakdown keyed by Guid; it is replaced by the wizard result in
        /// CollectPreliminaryData and by Update.
        /// </summary>
        private Dictionary<Guid, DiscountSumAndAmount> discountSums;

        /// <summary>
        /// Leaves every field at its default, so the card identity is null and Initialize will not
        /// treat the item as already bound.
        /// </summary>
        public JalneLioPaymentItem() { }

        /// <summary>
        /// Конструктор системного платежа jalneLio
        /// </summary>
        /// <param name="id"> Идентификатор платежа</param>
        /// <param name="paymentType">Тип оплаты</param>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="jalneLioCardIdentity">Данные карты клиента jalneLio</param>
        /// <param name="cardNumberOrBarcode">Номер карты или штрих код (для записи в платежную транзакцию)</param>
        /// <param name="discountSums">Если нужно применить более подходящую скидку, то должен быть заполнен. Иначе null</param>
        /// <param name="code">Промо код для отправки в jalneLio</param>
        public JalneLioPaymentItem(Guid id, IPaymentType paymentType, decimal sum, JalneLioCardIdentity jalneLioCardIdentity, string cardNumberOrBarcode, 
            Dictionary<Guid, DiscountSumAndAmount> discountSums, string code = null, ExternalCardInformation externalCardInformation = null)
            : base(id, paymentType, sum,  null)
        {
            if (discount.HasValue && discountSums != null)
            {
                throw new ArgumentException("Specify either legacy total discount sum (discount) or broken down discount sum (discountSums).");
            }

            // A non-null identity here makes Initialize return true at once for non-delivery
            // orders, without showing the card popup.
            JalneLioCardIdentity = jalneLioCardIdentity;
            CardNumberOrBarcode = cardNumberOrBarcode;
            // The caller's dictionary reference is kept as is; null means no breakdown, and
            // TotalDiscountSum is then zero unless a legacy discount was set.
            this.discountSums = discountSums;
            this.code = code;
            this.externalCardInformation = externalCardInformation;
        }

        /// <summary>
        /// Конструктор системного платежа jalneLio
        /// </summary>
        /// <param name="id"> Идентификатор платежа</param>
        /// <param name="paymentType">Тип оплаты</param>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="jalneLioCardIdentity">Данные карты клиента jalneLio</param>
        /// <param name="cardNumberOrBarcode">Номер карты или штрих код (для записи в платежную транзакцию)</param>
        /// <param name="discount">Если нужно применить более подходящую скидку, то должен быть заполнен. Иначе null</param>
        /// <param name="code">Промо код для отправки в jalneLio</param>
        [Obsolete]
        public JalneLioPaymentItem(Guid id, IPaymentType paymentType, decimal sum, JalneLioCardIdentity jalneLioCardIdentity, string cardNumberOrBarcode, decimal discount, string code, ExternalCardInformation externalCardInformation)
            : base(id, paymentType, sum, null)
        {
            // discountSums stays null here, so TotalDiscountSum reports exactly the given legacy
            // discount.
            JalneLioCardIdentity = jalneLioCardIdentity;
            CardNumberOrBarcode = cardNumberOrBarcode;
            this.discount = discount;
            this.code = code;
            this.externalCardInformation = externalCardInformation;
        }

        /// <summary>
        /// Данные карты клиента jalneLio
        /// </summary>
        public JalneLioCardIdentity JalneLioCardIdentity { get; private set; }

        /// <summary>
        /// Штрих-код/номер карты для привязки к гостю
        /// </summary>
        public string CardNumberOrBarcode { get; private set; }


        /// <summary>
        /// Скидка, которую должен применить ресторан
        /// </summary>
        public decimal? Discount => discount;

        /// <summary>
        /// Суммы и скидки применённые к блюдам
        /// </summary>
        public IReadOnlyDictionary<Guid, DiscountSumAndAmount> DiscountSums => discountSums;

        /// <summary>
        /// Полная скидка
        /// </summary>
        public decimal TotalDiscountSum => Discount ?? DiscountSums?.Values.Sum(x => x.DiscountSum) ?? decimal.Zero;


        /// <summary>
        /// PerformTransaction makes blocking service calls, and this item reports that it cannot be
        /// processed asynchronously.
        /// </summary>
        public override bool AsyncProcessSupported => false;

        /// <summary>
        /// True when the payment type carries a non-empty jalneLio payment code; the same code is
        /// sent as PaymentTypeCode in pay and cancel requests.
        /// </summary>
        public bool HasPaymentCode => !NonCashType.JalneLioPaymentCode.IsNullOrEmpty();

        /// <summary>
        /// Reverses a payment on the service side. Only the order id comes from the storno
        /// transaction; the sum, card and promo code come from this item's current state.
        /// </summary>
        protected override void PerformStorningTransaction(IBaseOrder order, JalneLioTransaction stornoTransaction, ICafeSession cafeSession, IUser cashier, Action<string> changeProgressBarMessage = null)
        {
            Log.DebugFormat("Performing storno transaction. Card: [{0}], operation id: [{1}], sum: [{2}]", JalneLioCardIdentityExtensions.PrintableExternalIdOrDefault(JalneLioCardIdentity), operationId, Sum);

            // ExternalTransactionId prefers the original transaction id and otherwise uses this
            // item's transaction id, which is the id sent by PerformTransaction.
            var jalneLioRequestInfo = new JalneLioRequestInfo
            {
                CardExternalId = JalneLioCardIdentityExtensions.ExternalIdOrDefault(JalneLioCardIdentity),
                OrderId = stornoTransaction.OrderId.ToString(),
                Sum = Sum,
                PromoCode = code,
                CardExternalIdType = JalneLioCardIdentityExtensions.ExternalIdTypeOrDefault(JalneLioCardIdentity),
                PaymentTypeCode = NonCashType.JalneLioPaymentCode,
                ExternalTransactionId = Transaction.OriginalTransactionId ?? Transaction.Id
            };

            // Exceptions from CancelPayment propagate as thrown, while PerformTransaction wraps
            // its failures.
            JalneLioServiceFacade.Instance.CancelPayment(jalneLioRequestInfo);
        }

        protected override void ExecuteProcessingOperation(IBaseOrderBuilder orderBuilder, ILockedObjectsToken token, ICafeSession cafeSession, IUser cashier, IOrderMultiSaver orderSaver, Action<string> changeProgressBarMessage = null)
        {
            base.ExecuteProcessingOperation(orderBuilder, token, cafeSession, cashier, orderSaver, changeProgressBarMessage);
        }

        protected override bool NeedShowApprovementConfirmation(IPaymentType paymentType, CardPaymentItem<JalneLioTransaction> paymentItem)
        {
            return false;
        }

        /// <summary>
        /// Stamped with local time and this item's Sum; the card id is the identity's external id
        /// or the extension's default when no identity is set.
        /// </summary>
        protected override JalneLioTransaction CreateTransaction(CardTransactionType type, Guid sessionId)
        {
            return new JalneLioTransaction(
                DateTime.Now, NonCashType.PaymentSystem, type, sessionId,
                Sum, JalneLioCardIdentityExtensions.ExternalIdOrDefault(JalneLioCardIdentity));
        }

        /// <summary>
        /// Builds a pay request from the order contents and this item's values, then sends it to
        /// the service. On success it stores the operation id and the card identity returned by the
        /// service.
        /// </summary>
        protected override void PerformTransaction(IBaseOrderBuilder orderBuilder, ILockedObjectsToken token, ICafeSession cafeSession, IUser cashier, Action<string> changeProgressBarMessage = null)
        {
            Log.DebugFormat("Performing transaction. Card : [{0}], order id: [{1}], sum: [{2}], code: [{3}]",
                JalneLioCardIdentityExtensions.PrintableExternalIdOrDefault(JalneLioCardIdentity), orderBuilder.Id, Sum, code);

            var jalneLioRequestInfo = BaseOrderExtensions.ToJalneLioRequestInfo(orderBuilder, Type, JalneLioCardIdentityExtensions.ExternalIdOrDefault(JalneLioCardIdentity), 
                JalneLioCardIdentityExtensions.ExternalIdTypeOrDefault(JalneLioCardIdentity));

            // Item-specific values override whatever ToJalneLioRequestInfo filled in; the
            // transaction id sent here is later sent back by storno.
            jalneLioRequestInfo.Sum = Sum;
            jalneLioRequestInfo.PromoCode = code;
            jalneLioRequestInfo.PaymentTypeCode = NonCashType.JalneLioPaymentCode;
            jalneLioRequestInfo.ExternalTransactionId = Transaction.Id;

            try
            {
                var result = JalneLioServiceFacade.Instance.Pay(jalneLioRequestInfo);

                // A null result leaves operationId and the card identity unchanged and raises no
                // error.
                if (result == null)
                {
                    return;
                }

                operationId = result.OperationId;
                // Adopts the external id returned by the service but keeps the original id type,
                // so storno and CompleteOrderTransaction use the service's id.
                JalneLioCardIdentity = new JalneLioCardIdentity(result.CardExternalId, JalneLioCardIdentity.ExternalIdType);

                // The order's jalneLio bonus item, if there is one, is given the same identity so
                // both refer to the same card.
                var braratroBonus = BaseOrderExtensions.GetJalneLioBonus(orderBuilder.BonusItems);
                if (braratroBonus != null)
                {
                    braratroBonus.JalneLioCardIdentity = JalneLioCardIdentity;
                }

                if (NeedShowApprovementConfirmation(Type, this))
                {
                    var type = Type as NonCashPaymentType;
                    if (type != null)
                    {
                        var cheque = new JalneLioPaymentCheque(orderBuilder, JalneLioCardIdentityExtensions.ExternalIdOrDefault(JalneLioCardIdentity), Sum,
                            cafeSession.CashRegister);
                        Cheque = cheque;

                        for (var i = 0; i < type.ChecksNumber; i++)
                        {
                            cheque.Print(orderBuilder);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Every failure is rethrown as BrarovoException carrying only the message; the
                // original exception type and any FaultReason are not kept.
                throw new BrarovoException(exception.Message);
            }
        }

        protected override void PerformCancelTransaction(IBaseOrder order, JalneLioTransaction cancelTransaction, ICafeSession cafeSession, Services.Data.IUser cashier, Action<string> changeProgressBarMessage = null)
        {

        }

        /// <summary>
        /// The cast throws InvalidCastException if the transaction is not a CardOrderTransaction.
        /// </summary>
        public override void CompleteOrderTransaction(IOrderPaymentTransaction orderPaymentTransaction)
        {
            var cardOrderTransaction = (CardOrderTransaction)orderPaymentTransaction;

            if (externalCardInformation != null)
            {
                cardOrderTransaction.CardNumber = externalCardInformation.CardNumber;
                cardOrderTransaction.CardTypeName = externalCardInformation.CardType;
                cardOrderTransaction.CardOwnerCompany = externalCardInformation.CardOwnerCompany;
            }
            else
            {
                // Without external card information, the jalneLio external id, the fixed type name
                // and the front's company name are recorded.
                cardOrderTransaction.CardNumber = JalneLioCardIdentityExtensions.ExternalIdOrDefault(JalneLioCardIdentity);
                cardOrderTransaction.CardTypeName = JalneLioCardTypeName;
                cardOrderTransaction.CardOwnerCompany = FrontCorporatedProperties.Instance.CompanyName;
            }
        }

        /// <summary>
        /// Returns an empty string when the new sum is accepted and an error message otherwise. The
        /// checks run in order: configuration, service availability, then the service's
        /// maximum-payment assertion for this card.
        /// </summary>
        public override string ValidateSum(IBaseOrder order, decimal newSum)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
            {
                return JalneLioCommon.GetJalneLioConfigurationError();
            }

            if (!JalneLioServiceFacade.Instance.IsJalneLioAvailable())
            {
                return JalneLioLocalResources.JalneLioServiceNotAvailable;
            }

            // Stays empty when the assertion passes, which is how callers see the sum as valid.
            string errorMessage = string.Empty;
            
            // The editing context is set only while the service is asked about the maximum
            // payment, and it is cleared again below once the progress bar has finished.
            JalneLioPluginContext.CurrentPreliminaryPaymentItemEditingContext = new PreliminaryPaymentItemEditingContext(
                ServiceFactory.Instance.Orders.GetResultSum(order), 
                newSum);
            // The order total and the new sum are read back from the context just set; the card's
            // external id is used as the user id.
            var request = new JalneLioMaxPaymentRequest
            {
                OrderFullSum = JalneLioPluginContext.CurrentPreliminaryPaymentItemEditingContext.OrderSum,
                SumToPay = JalneLioPluginContext.CurrentPreliminaryPaymentItemEditingContext.PaymentSum,
                UserId = JalneLioCardIdentityExtensions.ExternalIdOrDefault(JalneLioCardIdentity),
                UserIdType = MaxPaymentRequestUserIdType.MaxPaymentRequestUserIdTypeJalneLioCardExternalId
            };

            // errorMessage is assigned inside the closure. A JalneLioException passes its own
            // message through, and any other exception is logged and replaced by a generic text.
            Controller.ViewManager.ExecuteWithProgressBar(
                () => {
                    try
                    {
                        JalneLioServiceFacade.Instance.AssertMaximumPaymentSumForUser(request);
                    }
                    catch (JalneLioException exception)
                    {
                        errorMessage = exception.Message;
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        errorMessage = JalneLioLocalResources.UnknownServiceFailedError;
                    }
                },
                JalneLioLocalResources.RequestingJalneLioCardInfo);

            JalneLioPluginContext.CurrentPreliminaryPaymentItemEditingContext = null;

            return errorMessage;
        }

        /// <summary>
        /// Инициализации системного платежа jalneLio
        /// </summary>
        public bool Initialize(IBaseOrderBuilder orderBuilder, PaymentCreationPath paymentCreationPath, bool force,
            bool interactive, ICardInfo card = null)
        {
            // Any card that is not a JalneLioCard becomes null here, which leads to the popup
            // below.
            var jalneLioCard = card as JalneLioCard;

            // For delivery or pickup with a delivery builder, the wizard handles the card. force
            // is passed both as force and as paymentAddedManually. Other builders fall through to
            // the table path.
            if (paymentCreationPath.In(PaymentCreationPath.Delivery, PaymentCreationPath.Pickup))
            {
                var deliveryOrderBuilder = orderBuilder as IDeliveryOrderBuilder;
                if (deliveryOrderBuilder != null)
                {
                    var customer = deliveryOrderBuilder.Delivery.GetCustomer();

                    var result =
                        CollectPreliminaryData(
                            deliveryOrderBuilder,
                            customer,
                            force,
                            interactive,
                            jalneLioCard,
                            force);

                    if (result)
                    {
                        // Bonuses are only added after the wizard has succeeded.
                        AddBonusesIfNeeded(orderBuilder);
                    }

                    return result;
                }
            }
            // An already bound identity, or a card processing that is already under way, counts as
            // success without asking for a card again.
            if (JalneLioCardIdentity != null || JalneLioOperations.IsInCardProcessing)
            {
                return true;
            }

            if (jalneLioCard == null)
            {
                // A null popup result means the cashier cancelled, and Initialize returns false.
                jalneLioCard = JalneLioViewManager.ShowCardPopup(NonCashType, orderBuilder.ToBaseOrder());
            }

            if (jalneLioCard == null)
            {
                return false;
            }

            try
            {
                // Update is passed as the callback, so ProcessCard can copy sums and the discount
                // breakdown from another item into this one.
                if (!JalneLioOperations.ProcessCard(orderBuilder, jalneLioCard, Update, NonCashType))
                {
                    return false;
                }
            }
            catch (JalneLioException exception)
            {
                ServiceFactory.Instance.UserInteraction.SendErrorMessage(exception.Message);

                // Only an invalid-discount fault unbinds the order from jalneLio; other faults
                // show the message and leave any binding in place.
                if (exception.FaultReason == JalneLioFaultReason.TotalValidationResultInvalidDiscount)
                {
                    JalneLioServiceFacade.Instance.Unbind(orderBuilder.Id);
                }

                return false;
            }

            // The identity is stored only after card processing has succeeded.
            JalneLioCardIdentity = jalneLioCard.Identity;
            return true;
        }

        /// <summary>
        /// Runs the wizard non-interactively with no preselected card; paymentAddedManually keeps
        /// its default of true.
        /// </summary>
        public bool Edit(IDeliveryOrderBuilder order, ICustomer customer, bool force)
        {
            if (order == null) throw new ArgumentNullException("order");

            return CollectPreliminaryData(order, customer, force, false);
        }

        /// <summary>
        /// Runs on the UI dispatcher, and succeed is set inside the closure. Returns true only when
        /// registration passes, the wizard completes, and the resulting Sum is non-zero.
        /// </summary>
        private bool CollectPreliminaryData(IDeliveryOrderBuilder order, ICustomer customer,
            bool force, bool interactive, JalneLioCard card = null, bool paymentAddedManually = true)
        {
            var succeed = false;
            UiDispatcher.Execute(() =>
            {                
                if (!RegisterClientInJalneLioIfNeeded(customer, paymentAddedManually))
                {
                    return;
                }

                // Nothing in the wizard reads this context: the wizard state takes the order total
                // from the order and this payment's sum from this item.
                JalneLioPluginContext.CurrentPreliminaryPaymentItemEditingContext = new PreliminaryPaymentItemEditingContext(
                    ServiceFactory.Instance.Orders.GetResultSum(order), 
                    Sum);
                var result = JalneLioViewManager.ShowWizardPopup(this, order, customer, force, interactive, card);
                if (result == null)
                {
                    // When the wizard is cancelled, the context is cleared and the item's card,
                    // sum and breakdown stay unchanged.
                    JalneLioPluginContext.CurrentPreliminaryPaymentItemEditingContext = null;
                    return;
                }

                JalneLioCardIdentity = result.Card.Identity;
                CardNumberOrBarcode = result.Card.Identity.ExternalId;
                discountSums = result.DiscountSums;

                var orderSum = ServiceFactory.Instance.Orders.GetResultSum(order);
                // The payment covers the paid part plus the discount, capped at the order total;
                // for example, payment 300, discount 50 and order 320 give min(350, 320) = 320.
                Sum = Math.Min(result.PaymentSum + result.TotalDiscount, orderSum);

                // Keeps the latest wizard result per order id, overwriting any earlier one.
                JalneLioPluginContext.LatestWizardResultForDeliveriesCache[order.Id] = result;

                JalneLioPluginContext.CurrentPreliminaryPaymentItemEditingContext = null;
                // A zero sum counts as failure even though the card and breakdown have already
                // been updated.
                succeed = Sum != decimal.Zero;
            });

            return succeed;
        }

        /// <summary>
        /// Decides whether the wizard may run. NO_REGISTER_NO_CAMPAIGNS, and any option with a null
        /// customer, return paymentAddedManually. REGISTER_GUEST_APPLY_CAMPAIGNS returns the
        /// registration result. REGISTER_GUEST_NO_CAMPAIGNS registers but returns
        /// paymentAddedManually whatever the outcome. Any other option throws.
        /// </summary>
        private bool RegisterClientInJalneLioIfNeeded(ICustomer customer,
            bool paymentAddedManually)
        {
            var option = ServiceFactory.Instance.Config.DeliverySettings.JalneLioAutomationOption;

            if (option == JalneLioAutomationOption.NO_REGISTER_NO_CAMPAIGNS)
            {
                return paymentAddedManually;
            }

            if (option.In(JalneLioAutomationOption.REGISTER_GUEST_NO_CAMPAIGNS,
                JalneLioAutomationOption.REGISTER_GUEST_APPLY_CAMPAIGNS))
            {
                if (customer == null)
                {
                    return paymentAddedManually;
                }

                // Registration is attempted under both REGISTER options; on failure an error box
                // has already been shown.
                var result = TryRegisterClientInJalneLio(customer);

                if (option == JalneLioAutomationOption.REGISTER_GUEST_APPLY_CAMPAIGNS)
                {
                    return result;
                }

                if (option == JalneLioAutomationOption.REGISTER_GUEST_NO_CAMPAIGNS)
                {
                    return paymentAddedManually;
                }
            }

            throw new ArgumentOutOfRangeException($"Unexpected {nameof(JalneLioAutomationOption)}: {option}");
        }

        /// <summary>
        /// Only under NO_REGISTER_NO_CAMPAIGNS is the jalneLio bonus added or updated with this
        /// item's card; without an identity nothing is done.
        /// </summary>
        private void AddBonusesIfNeeded(IBaseOrderBuilder orderBuilder)
        {
            if (orderBuilder == null) throw new ArgumentNullException(nameof(orderBuilder));
            if (JalneLioCardIdentity == null)
            {
                return;
            }

            if (ServiceFactory.Instance.Config.DeliverySettings.JalneLioAutomationOption == JalneLioAutomationOption.NO_REGISTER_NO_CAMPAIGNS)
            {
                orderBuilder.AddOrUpdateJalneLioBonus(JalneLioCardIdentity);
            }
        }

        /// <summary>
        /// Returns true once GetOrCreateUser completes, and the returned user is not used. Only
        /// JalneLioException is caught and reported; any other exception propagates to the caller.
        /// </summary>
        private bool TryRegisterClientInJalneLio(ICustomer customer)
        {
            if (customer == null) throw new ArgumentNullException("customer");

            try
            {
                var email = customer.GetMainEmail();
                
                // ExternalId is left null. Every phone number is sent, and the main phone and
                // email become null when the customer has none.
                var userInfo = new CreateUserRequest()
                {
                    ExternalId = null,
                    Name = customer.Name,
                    SurName = customer.Surname,
                    MainPhone = customer.GetMainPhone()?.Number,
                    Phones = customer.Phones.Select(p => p.Number).ToArray(),
                    Email = email?.Value,
                    Comment = customer.Comment
                };

                Controller.ViewManager.ExecuteWithProgressBar(
                    () => JalneLioServiceFacade.Instance.GetOrCreateUser(userInfo),
                    JalneLioLocalResources.WizardUserRegistrationInProgress);

                return true;
            }
            catch (JalneLioException exception)
            {
                Log.Error(exception.FaultReason);
                Controller.ViewManager.MessageBox.ShowError(
                    String.Format(JalneLioLocalResources.UnableToRegisterCustomerInJalneLioFormat, exception.Message));
                return false;
            }
        }

        /// <summary>
        /// Copies Sum, the sum limits and the discount breakdown from another item; the card
        /// identity, promo code and legacy discount are not copied.
        /// </summary>
        private void Update(JalneLioPaymentItem item)
        {
            Sum = item.Sum;
            MaxSum = item.MaxSum;
            MinSum = item.MinSum;
            discountSums = item.discountSums;
        }
    }
}
