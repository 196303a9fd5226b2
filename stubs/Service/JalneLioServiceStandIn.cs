// Stand-in for the remote loyalty service: the front service (IJalneLioService) and the POS configuration service, answering from LoyaltyState.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using jalneLio.Pos.Contracts.Data;
using jalneLio.Pos.Contracts.Exceptions;
using jalneLio.Pos.Contracts.Services;
using jalneLio.Service.Contracts.Front;
using jalneLio.Service.Contracts.Front.CsOperations;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.Discounts;
using jalneLio.Service.Contracts.Front.Data.Guests;
using jalneLio.Service.Contracts.Front.Data.PromoActions;
using jalneLio.Service.Contracts.Front.Data.Users;
using jalneLio.Service.Contracts.Front.Exceptions;

namespace JalneLio.ServiceStandIn
{
    /// <summary>
    /// The loyalty service: every operation reads and changes the shared <see cref="LoyaltyState"/>.
    /// An order is bound to the guest whose card is used on it (look-up with the order, pay,
    /// bonus); UpdateOrder and RegisterPaidOrder, which carry no card, work for that guest.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single,
        IncludeExceptionDetailInFaults = true)]
    public sealed class JalneLioServiceStandIn : IJalneLioService
    {
        private const string PromoCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly LoyaltyState state;
        private readonly Random random = new Random();

        public JalneLioServiceStandIn(LoyaltyState state)
        {
            this.state = state ?? throw new ArgumentNullException(nameof(state));
        }

        /// <summary>The guest a request was resolved to, and the identity to answer with.</summary>
        private sealed class Match
        {
            public Guest Guest;
            public string ExternalId;
            public JalneLioExternalIdType IdType;
        }

        // ---------------------------------------------------------------- look-ups

        public bool Ping(JalneLioPingRequestInfo request)
        {
            lock (state.SyncRoot)
            {
                state.Record("Ping");
                state.PingCount++;
                return true;
            }
        }

        public JalneLioCardInfo AuthorizeUserFromTerminal(string number, UserSearchScope searchScope, string organizationId, Guid terminalId, string operatorName)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("AuthorizeUserFromTerminal number={0} scope={1} operator={2}", number, searchScope, operatorName));
                return BuildCardInfo(FindByScope(number, searchScope), null, null, null);
            }
        }

        public JalneLioCardInfo AuthorizePaymentFromTerminal(JalneLioRequestInfo request)
        {
            return CardInfoForOrder("AuthorizePaymentFromTerminal", request);
        }

        public JalneLioCardInfo GetDiscount(JalneLioRequestInfo request)
        {
            return CardInfoForOrder("GetDiscount", request);
        }

        private JalneLioCardInfo CardInfoForOrder(string operation, JalneLioRequestInfo request)
        {
            lock (state.SyncRoot)
            {
                Require(request, operation);
                state.Record(Fmt("{0} order={1} card={2} type={3} paymentCode={4}", operation, request.OrderId, request.CardExternalId, request.CardExternalIdType, request.PaymentTypeCode));
                var match = FindByCard(request.CardExternalId, request.CardExternalIdType);
                var order = BindOrder(request.OrderId, match);
                return BuildCardInfo(match, request, order, request.PaymentTypeCode);
            }
        }

        public JalneLioCardInfo UpdateOrder(JalneLioOrderInfo orderInfo)
        {
            lock (state.SyncRoot)
            {
                RequireOrder(orderInfo, "UpdateOrder");
                state.Record(Fmt("UpdateOrder order={0} sum={1} items={2}", orderInfo.OrderId, orderInfo.FullSum, orderInfo.Items?.Count ?? 0));
                var order = state.GetOrCreateOrder(orderInfo.OrderId);
                order.LastSum = OrderSum(orderInfo);
                var match = BoundMatch(order);
                return match == null ? null : BuildCardInfo(match, orderInfo, order, null);
            }
        }

        public UserWallet[] GetUserWallets(string externalId, UserSearchScope searchScope, string organizationId)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("GetUserWallets id={0} scope={1}", externalId, searchScope));
                return FindByScope(externalId, searchScope).Guest.wallets
                    .Select(w => new UserWallet { Id = w.Id, Balance = w.Balance, Wallet = new Wallet { Name = w.Name } })
                    .ToArray();
            }
        }

        public JalneLioUserPhoto GetUserPhoto(string externalId, JalneLioExternalIdType externalIdType, string organizationId)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("GetUserPhoto id={0} type={1}", externalId, externalIdType));
                var guest = FindByCard(externalId, externalIdType).Guest;
                return guest.Photo == null ? null : new JalneLioUserPhoto { Photo = guest.Photo };
            }
        }

        public JalneLioMaxPaymentResult AssertMaximumPaymentSumForUser(JalneLioMaxPaymentRequest request)
        {
            lock (state.SyncRoot)
            {
                Require(request, "AssertMaximumPaymentSumForUser");
                state.Record(Fmt("AssertMaximumPaymentSumForUser user={0} type={1} sumToPay={2} orderSum={3}", request.UserId, request.UserIdType, request.SumToPay, request.OrderFullSum));
                var match = request.UserIdType == MaxPaymentRequestUserIdType.PhoneNumber
                    ? FindByPhone(request.UserId)
                    : FindByCard(request.UserId, JalneLioExternalIdType.Default);
                var wallet = match.Guest.BonusWallet;
                var maximum = Spendable(match.Guest, wallet);
                if (request.SumToPay > maximum)
                {
                    throw Fault(JalneLioFaultReason.InsufficientFunds, Fmt(
                        "Insufficient funds: at most {0:0.00} can be paid from the {1} wallet, {2:0.00} requested.", maximum, wallet.Name, request.SumToPay));
                }

                return new JalneLioMaxPaymentResult { UserId = match.ExternalId, JalneLioExternalIdType = match.IdType, FoundByUserIdType = request.UserIdType };
            }
        }

        // ---------------------------------------------------------------- money

        public JalneLioOperationResult Pay(JalneLioRequestInfo request)
        {
            lock (state.SyncRoot)
            {
                RequireOrder(request, "Pay");
                state.Record(Fmt("Pay order={0} card={1} sum={2} paymentCode={3} transaction={4}", request.OrderId, request.CardExternalId, request.Sum, request.PaymentTypeCode, request.ExternalTransactionId));
                if (request.Sum < 0)
                {
                    throw BadRequest("The payment sum cannot be negative.");
                }

                var match = FindByCard(request.CardExternalId, request.CardExternalIdType);
                var guest = match.Guest;

                // The same transaction paid again (a retry) is answered without paying twice.
                var earlier = request.ExternalTransactionId == Guid.Empty
                    ? new List<LoyaltyOperation>()
                    : state.operations.Where(o => o.ExternalTransactionId == request.ExternalTransactionId && IsPayment(o)).ToList();
                if (earlier.Count > 0)
                {
                    return Result(earlier[0].Id, earlier.Sum(o => o.Sum), match, WalletFor(guest, request.PaymentTypeCode, request.WalletId), null);
                }

                var order = state.GetOrCreateOrder(request.OrderId);
                if (order.GuestId != null && order.GuestId != guest.Id && HasActivePayments(order, order.GuestId.Value))
                {
                    throw Fault(JalneLioFaultReason.JalneLioCannotFinalizeNonFinalizablePayment, Fmt(
                        "Order {0} is bound to another guest's card and has payments from it; unbind the order first.", order.OrderId));
                }

                BindOrder(order.OrderId, match);
                var wallet = WalletFor(guest, request.PaymentTypeCode, request.WalletId);
                var fromFreeProducts = Math.Min(request.Sum, wallet.IsBonus ? FreeProductsLeft(order, guest) : 0);
                var fromWallet = request.Sum - fromFreeProducts;
                if (fromWallet > 0 && wallet.Balance < guest.IssueLevel)
                {
                    var message = Fmt("The {0} wallet's balance {1:0.00} is below the card's issue level {2:0.00}.", wallet.Name, wallet.Balance, guest.IssueLevel);
                    throw new FaultException<JalneLioServiceCardIssueLevelFault>(
                        new JalneLioServiceCardIssueLevelFault { UserBalance = wallet.Balance, CardIssueLevel = guest.IssueLevel }, new FaultReason(message));
                }

                if (fromWallet > wallet.Balance)
                {
                    throw Fault(JalneLioFaultReason.InsufficientFunds, Fmt(
                        "Insufficient funds: the {0} wallet has {1:0.00}, {2:0.00} requested.", wallet.Name, wallet.Balance, fromWallet));
                }

                LoyaltyOperation first = null;
                if (fromWallet > 0)
                {
                    first = AddOperation(OperationKinds.Pay, match, wallet, order.OrderId, fromWallet, -fromWallet, request.ExternalTransactionId);
                }

                if (fromFreeProducts > 0)
                {
                    var free = AddOperation(OperationKinds.PayFreeProduct, match, null, order.OrderId, fromFreeProducts, 0, request.ExternalTransactionId);
                    first = first ?? free;
                }

                order.AppPaymentSum = Math.Max(0, order.AppPaymentSum - request.Sum);
                return Result(first?.Id ?? Guid.NewGuid(), request.Sum, match, wallet, null);
            }
        }

        public void CancelPayment(JalneLioRequestInfo request)
        {
            lock (state.SyncRoot)
            {
                RequireOrder(request, "CancelPayment");
                state.Record(Fmt("CancelPayment order={0} card={1} sum={2} transaction={3}", request.OrderId, request.CardExternalId, request.Sum, request.ExternalTransactionId));
                var order = state.GetOrder(request.OrderId);
                var match = string.IsNullOrWhiteSpace(request.CardExternalId) ? null : FindByCard(request.CardExternalId, request.CardExternalIdType);
                if (match != null && order?.GuestId != null && order.GuestId != match.Guest.Id)
                {
                    throw Fault(JalneLioFaultReason.OrderForCancelPaymentAlreadyBoundToOtherClient, Fmt(
                        "Order {0} is bound to another guest's card; its payments cannot be cancelled with card {1}.", request.OrderId, request.CardExternalId));
                }

                var guestId = match?.Guest.Id ?? order?.GuestId;
                var payments = state.operations
                    .Where(o => IsPayment(o) && o.GuestId == guestId && SameId(o.OrderId, request.OrderId) && o.Remaining > 0)
                    .ToList();
                if (request.ExternalTransactionId != Guid.Empty && payments.Any(o => o.ExternalTransactionId == request.ExternalTransactionId))
                {
                    payments = payments.Where(o => o.ExternalTransactionId == request.ExternalTransactionId).ToList();
                }

                // Nothing (left) to refund is not an error: a retried cancel finds it done.
                var toRefund = request.Sum > 0 ? Math.Min(request.Sum, payments.Sum(o => o.Remaining)) : payments.Sum(o => o.Remaining);
                foreach (var payment in payments.OrderByDescending(o => o.Time).ThenBy(o => o.Kind == OperationKinds.PayFreeProduct ? 1 : 0))
                {
                    var amount = Math.Min(toRefund, payment.Remaining);
                    if (amount <= 0)
                    {
                        break;
                    }

                    Reverse(payment, amount);
                    toRefund -= amount;
                }
            }
        }

        public JalneLioOperationResult RefillBalance(JalneLioRequestInfo request)
        {
            lock (state.SyncRoot)
            {
                Require(request, "RefillBalance");
                state.Record(Fmt("RefillBalance card={0} sum={1} wallet={2} order={3}", request.CardExternalId, request.Sum, request.WalletId, request.OrderId));
                if (request.Sum <= 0)
                {
                    throw BadRequest("The refill sum must be positive.");
                }

                var match = FindByCard(request.CardExternalId, request.CardExternalIdType);
                var guest = match.Guest;
                var wallet = request.WalletId == Guid.Empty
                    ? guest.BonusWallet
                    : guest.wallets.FirstOrDefault(w => w.Id == request.WalletId)
                      ?? throw BadRequest(Fmt("Wallet {0} is not a wallet of the guest with card {1}.", request.WalletId, request.CardExternalId));
                var earlier = request.ExternalTransactionId == Guid.Empty
                    ? null
                    : state.operations.FirstOrDefault(o => o.Kind == OperationKinds.Refill && o.ExternalTransactionId == request.ExternalTransactionId);
                var operation = earlier ?? AddOperation(OperationKinds.Refill, match, wallet, request.OrderId, request.Sum, request.Sum, request.ExternalTransactionId);
                return Result(operation.Id, operation.Sum, match, wallet, Footer(
                    Pair("Top-up, " + wallet.Name, operation.Sum),
                    Pair(wallet.Name + " balance", wallet.Balance)));
            }
        }

        public JalneLioOperationResult AddBonus(JalneLioRequestInfo request)
        {
            lock (state.SyncRoot)
            {
                RequireOrder(request, "AddBonus");
                state.Record(Fmt("AddBonus order={0} card={1} sum={2}", request.OrderId, request.CardExternalId, request.Sum));
                var match = FindByCard(request.CardExternalId, request.CardExternalIdType);
                var order = BindOrder(request.OrderId, match);
                order.LastSum = request.Sum;
                return CreditBonus(order, match, request.Sum);
            }
        }

        public JalneLioOperationResult RegisterPaidOrder(JalneLioOrderInfo orderInfo)
        {
            lock (state.SyncRoot)
            {
                RequireOrder(orderInfo, "RegisterPaidOrder");
                state.Record(Fmt("RegisterPaidOrder order={0} sum={1}", orderInfo.OrderId, orderInfo.Sum));
                var order = state.GetOrCreateOrder(orderInfo.OrderId);
                order.LastSum = orderInfo.Sum;
                var match = BoundMatch(order);
                if (match == null)
                {
                    // No guest on the order: it is registered as paid, nobody gets a bonus.
                    order.PaidTime = order.PaidTime ?? DateTime.Now;
                    return null;
                }

                return CreditBonus(order, match, orderInfo.Sum);
            }
        }

        /// <summary>Bonus = sum x the guest's bonus percent, credited once per order.</summary>
        private JalneLioOperationResult CreditBonus(OrderRecord order, Match match, decimal sum)
        {
            var earlier = state.operations.FirstOrDefault(o => o.Kind == OperationKinds.Bonus && SameId(o.OrderId, order.OrderId));
            if (earlier != null)
            {
                var earlierGuest = state.GuestById(earlier.GuestId);
                var earlierMatch = new Match { Guest = earlierGuest, ExternalId = earlier.CardExternalId, IdType = earlier.CardExternalIdType };
                return BonusResult(earlier, earlierMatch);
            }

            var guest = match.Guest;
            var bonus = Money(Math.Max(0, sum) * guest.BonusPercent / 100);
            var operation = AddOperation(OperationKinds.Bonus, match, guest.BonusWallet, order.OrderId, bonus, bonus, Guid.Empty);
            if (order.PaidTime == null)
            {
                order.PaidTime = DateTime.Now;
                guest.VisitsCount++;
                foreach (var keyword in ActivatedKeywords(order, guest))
                {
                    keyword.UsedOnOrder = order.OrderId;
                }
            }

            return BonusResult(operation, match);
        }

        private JalneLioOperationResult BonusResult(LoyaltyOperation operation, Match match)
        {
            var wallet = match.Guest.BonusWallet;
            return Result(operation.Id, operation.Sum, match, wallet, Footer(
                new XElement("f0", match.Guest.Name),
                Pair(Fmt("Bonus credited ({0:0.##}%)", match.Guest.BonusPercent), operation.Sum),
                Pair(wallet.Name + " balance", wallet.Balance)));
        }

        public JalneLioOperationResult Abort(JalneLioAbortRequestInfo request)
        {
            lock (state.SyncRoot)
            {
                RequireOrder(request?.OrderId, "Abort");
                state.Record(Fmt("Abort order={0}", request.OrderId));
                var order = state.GetOrder(request.OrderId);
                var active = state.operations
                    .Where(o => o.ReversalOf == null && SameId(o.OrderId, request.OrderId) && o.Remaining > 0)
                    .ToList();
                decimal refunded = 0, bonusWithdrawn = 0, refillCancelled = 0;
                foreach (var operation in active)
                {
                    var amount = operation.Remaining;
                    Reverse(operation, amount);
                    if (operation.Kind == OperationKinds.Bonus) bonusWithdrawn += amount;
                    else if (operation.Kind == OperationKinds.Refill) refillCancelled += amount;
                    else refunded += amount;
                }

                var guest = state.GuestById(order?.GuestId) ?? state.GuestById(active.Select(o => (Guid?)o.GuestId).FirstOrDefault());
                var first = active.FirstOrDefault();
                var match = guest == null ? null : new Match
                {
                    Guest = guest,
                    ExternalId = order?.CardExternalId ?? first?.CardExternalId,
                    IdType = order?.CardExternalId != null ? order.CardExternalIdType : first?.CardExternalIdType ?? JalneLioExternalIdType.Default,
                };
                if (order != null)
                {
                    foreach (var keyword in state.guests.SelectMany(g => g.keywords).Where(k => SameId(k.UsedOnOrder, order.OrderId)))
                    {
                        keyword.UsedOnOrder = null;
                    }

                    Unbind(order);
                }

                var lines = new List<object>();
                if (refunded > 0) lines.Add(Pair("Payment refunded", refunded));
                if (bonusWithdrawn > 0) lines.Add(Pair("Bonus withdrawn", bonusWithdrawn));
                if (refillCancelled > 0) lines.Add(Pair("Top-up cancelled", refillCancelled));
                if (lines.Count > 0 && guest != null) lines.Add(Pair(guest.BonusWallet.Name + " balance", guest.BonusWallet.Balance));
                return new JalneLioOperationResult
                {
                    OperationId = Guid.NewGuid(),
                    OperationSum = refunded,
                    CardExternalId = match?.ExternalId,
                    CardExternalIdType = match?.IdType ?? JalneLioExternalIdType.Default,
                    CurrentBalance = guest?.BonusWallet.Balance ?? 0,
                    BonusPercent = guest?.BonusPercent ?? 0,
                    ChequeFooterXml = lines.Count > 0 ? Footer(lines.ToArray()) : null,
                };
            }
        }

        public void UnbindExternalId(JalneLioUnbindOrderRequestInfo request)
        {
            lock (state.SyncRoot)
            {
                RequireOrder(request?.OrderId, "UnbindExternalId");
                state.Record(Fmt("UnbindExternalId order={0}", request.OrderId));
                var order = state.GetOrder(request.OrderId);
                if (order != null)
                {
                    Unbind(order);
                }
            }
        }

        public void RegisterOrderDividedByCashRegisters(OrderDividedByCashRegistersInfo info)
        {
            lock (state.SyncRoot)
            {
                Require(info, "RegisterOrderDividedByCashRegisters");
                var generated = (info.GeneratedOrders ?? new OrderDividedByCashRegistersGeneratedOrder[0]).Select(o => o.ExternalOrderId.ToString("D")).ToArray();
                state.Record(Fmt("RegisterOrderDividedByCashRegisters order={0} into={1}", info.ExternalOrderId, string.Join(",", generated)));
                state.dividedOrders.Add(info);
                var source = state.GetOrder(info.ExternalOrderId.ToString("D"));
                foreach (var id in generated)
                {
                    // The parts keep the source order's guest.
                    var part = state.GetOrCreateOrder(id);
                    part.DividedFrom = info.ExternalOrderId.ToString("D");
                    if (source?.GuestId != null && part.GuestId == null)
                    {
                        part.GuestId = source.GuestId;
                        part.CardExternalId = source.CardExternalId;
                        part.CardExternalIdType = source.CardExternalIdType;
                    }
                }
            }
        }

        // ---------------------------------------------------------------- promo code, keywords

        public PromoCodeRequestResult RequestPromoCodeForOrder(JalneLioOrderInfo orderInfo)
        {
            lock (state.SyncRoot)
            {
                RequireOrder(orderInfo, "RequestPromoCodeForOrder");
                state.Record(Fmt("RequestPromoCodeForOrder order={0} sum={1}", orderInfo.OrderId, orderInfo.Sum));
                var order = state.GetOrCreateOrder(orderInfo.OrderId);
                if (order.PromoCode == null)
                {
                    order.PromoCode = NewPromoCode();
                }

                var guest = state.GuestById(order.GuestId);
                var bonusPercent = guest?.BonusPercent ?? state.NewGuestBonusPercent;
                var lifetime = state.FrontSettings.PromoCodeLifetime;
                return new PromoCodeRequestResult
                {
                    PromoCode = order.PromoCode,
                    BonusPercent = bonusPercent,
                    MinOrderSumForBonus = state.PromoCodeMinOrderSum,
                    DiscountRatio = (guest?.DiscountPercent ?? 0) / 100,
                    ChequeFooterXml = Footer(
                        new XElement("pair", new XAttribute("left", "Promo code"), new XAttribute("right", order.PromoCode)),
                        new XElement("f0", Fmt("Enter it in the jalneLio app within {0:0} min to get {1:0.##}% of the order as bonus{2}.",
                            lifetime.TotalMinutes, bonusPercent,
                            state.PromoCodeMinOrderSum > 0 ? Fmt(" (orders from {0:0.00})", state.PromoCodeMinOrderSum) : ""))),
                };
            }
        }

        /// <summary>
        /// The guest enters the promo code printed on a bill in the jalneLio app with one of the
        /// guest's cards: the order that got the code is bound to that guest and card.
        /// </summary>
        public void EnterPromoCode(string promoCode, string cardExternalId)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("EnterPromoCode code={0} card={1}", promoCode, cardExternalId));
                var order = state.orders.Values.FirstOrDefault(o => string.Equals(o.PromoCode, promoCode, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("No order has the promo code " + promoCode);
                var card = state.FindCard(cardExternalId) ?? throw new ArgumentException("No guest has the card " + cardExternalId);
                BindOrder(order.OrderId, new Match { Guest = card.Item1, ExternalId = card.Item2.ExternalId, IdType = card.Item2.IdType });
            }
        }

        /// <summary>
        /// The guest chooses in the jalneLio app, with one of the guest's cards, to pay a sum of
        /// bonus for the order: the order is bound to that guest, and the sum is the payment the
        /// front is told about (PaymentSum) until it charges it.
        /// </summary>
        public void ChooseAppPayment(string orderId, string cardExternalId, decimal sum)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("ChooseAppPayment order={0} card={1} sum={2}", orderId, cardExternalId, sum));
                var card = state.FindCard(cardExternalId) ?? throw new ArgumentException("No guest has the card " + cardExternalId);
                BindOrder(orderId, new Match { Guest = card.Item1, ExternalId = card.Item2.ExternalId, IdType = card.Item2.IdType });
                state.GetOrCreateOrder(orderId).AppPaymentSum = sum;
            }
        }

        /// <summary>
        /// Applies the guest's first keyword not used on another paid order to this order: a free
        /// product (its sum can then be paid with the loyalty payment type on top of the balance)
        /// or an extra discount percent.
        /// </summary>
        public KeywordActivationResult TryActivateKeyword(string externalId, JalneLioExternalIdType externalIdType, JalneLioOrderInfo orderInfo, string paymentCode)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("TryActivateKeyword card={0} type={1} order={2} paymentCode={3}", externalId, externalIdType, orderInfo?.OrderId, paymentCode));
                Match match;
                try
                {
                    match = FindByCard(externalId, externalIdType);
                }
                catch (FaultException<JalneLioServiceFault> e) when (e.Detail.FaultReason == JalneLioFaultReason.JalneLioCardNotFound
                                                                      || e.Detail.FaultReason == JalneLioFaultReason.FaultReasonUserNotFoundByPhone)
                {
                    return new KeywordActivationResult { Status = KeywordActivationStatus.CardNotFound };
                }

                var guest = match.Guest;
                var order = orderInfo == null ? null : BindOrder(orderInfo.OrderId, match);
                var result = new KeywordActivationResult();
                var keyword = guest.keywords.FirstOrDefault(k => k.UsedOnOrder == null || SameId(k.UsedOnOrder, order?.OrderId));
                if (guest.keywords.Count == 0)
                {
                    result.Status = KeywordActivationStatus.KeywordNotFound;
                }
                else if (keyword == null)
                {
                    result.Status = KeywordActivationStatus.PromoActionAlreadyUsed;
                    result.Keyword = guest.keywords.Last().Word;
                }
                else
                {
                    result.Keyword = keyword.Word;
                    result.PromoActionType = keyword.IsFreeProduct ? "FreeProduct" : "Discount";
                    result.MinOrderSum = keyword.MinOrderSum;
                    result.FreeProductName = keyword.IsFreeProduct ? keyword.FreeProductName : Fmt("{0:0.##}% discount", keyword.DiscountPercent);
                    result.FreeProductSum = keyword.IsFreeProduct ? keyword.FreeProductSum : 0;
                    result.PromoDishesCodes = keyword.FreeProducts;
                    var orderSum = orderInfo == null ? 0 : (orderInfo.Sum != 0 ? orderInfo.Sum : OrderSum(orderInfo));
                    if (order == null)
                    {
                        result.Status = KeywordActivationStatus.NotValid;
                    }
                    else if (orderSum < keyword.MinOrderSum)
                    {
                        result.Status = KeywordActivationStatus.LowOrderSum;
                    }
                    else if (order.activatedKeywords.Contains(keyword.Word))
                    {
                        // Activated before on this order: is the free product in the order yet?
                        var hasProduct = (orderInfo.Items ?? new List<JalneLioOrderItem>()).Any(i => keyword.FreeProducts.Contains(i.ProductCode, StringComparer.OrdinalIgnoreCase));
                        result.Status = keyword.IsFreeProduct && !hasProduct ? KeywordActivationStatus.HasFreeAvailableProducts : KeywordActivationStatus.Success;
                    }
                    else
                    {
                        order.activatedKeywords.Add(keyword.Word);
                        result.Status = keyword.FreeProducts.Length > 1 ? KeywordActivationStatus.PromoDishChoose : KeywordActivationStatus.Success;
                    }
                }

                result.CardInfo = BuildCardInfo(match, orderInfo, order, paymentCode);
                return result;
            }
        }

        // ---------------------------------------------------------------- guests and cards

        public void BindExternalId(JalneLioExternalIdBindingRequest request)
        {
            lock (state.SyncRoot)
            {
                Require(request, "BindExternalId");
                state.Record(Fmt("BindExternalId id={0} type={1} phone={2}", request.ExternalId, request.ExternalIdType, request.PhoneNumber));
                if (LoyaltyState.PhoneDigits(request.PhoneNumber).Length == 0)
                {
                    throw BadRequest("A phone number is needed to bind a card.");
                }

                var isPhone = IsPhoneType(request.ExternalIdType) || string.IsNullOrWhiteSpace(request.ExternalId);
                if (!isPhone)
                {
                    CheckCardFree(request.ExternalId, request.PhoneNumber);
                }

                // A new request for the same card (or phone) replaces the code sent before.
                state.pendingBindings.RemoveAll(p => (isPhone ? p.ExternalId == null : SameId(p.ExternalId, request.ExternalId))
                                                     && LoyaltyState.SamePhone(LoyaltyState.PhoneDigits(p.Phone), LoyaltyState.PhoneDigits(request.PhoneNumber)));
                string code;
                do
                {
                    code = random.Next(100000, 1000000).ToString(Inv);
                }
                while (state.pendingBindings.Any(p => p.Code == code));

                state.pendingBindings.Add(new PendingBinding
                {
                    Code = code,
                    ExternalId = isPhone ? null : request.ExternalId.Trim(),
                    ExternalIdType = isPhone ? JalneLioExternalIdType.PhoneNumber : StoredType(request.ExternalIdType),
                    Phone = request.PhoneNumber.Trim(),
                });

                // An SMS is not possible here.
                Console.WriteLine("activation code sent: {0} (to {1}{2})", code, request.PhoneNumber.Trim(), isPhone ? "" : ", card " + request.ExternalId.Trim());
            }
        }

        public void ActivateExternalId(string code)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("ActivateExternalId code={0}", code));
                var pending = state.pendingBindings.FirstOrDefault(p => p.Code == (code ?? string.Empty).Trim())
                              ?? throw Fault(JalneLioFaultReason.JalneLioNotActivated, Fmt("Activation code {0} is not valid.", code));
                if (pending.ExternalId != null)
                {
                    CheckCardFree(pending.ExternalId, pending.Phone);
                }

                state.pendingBindings.Remove(pending);
                var guest = state.FindByPhone(pending.Phone) ?? state.AddGuest("Guest " + pending.Phone, pending.Phone, null);
                if (pending.ExternalId != null && state.FindCard(pending.ExternalId) == null)
                {
                    guest.cards.Add(new GuestCard { ExternalId = pending.ExternalId, IdType = pending.ExternalIdType });
                }
            }
        }

        public CreateUserResult GetOrCreateUser(string organizationId, CreateUserRequest request)
        {
            lock (state.SyncRoot)
            {
                Require(request, "GetOrCreateUser");
                var phones = new[] { request.MainPhone }.Concat(request.Phones ?? new string[0])
                    .Where(p => LoyaltyState.PhoneDigits(p).Length > 0).ToList();
                state.Record(Fmt("GetOrCreateUser phone={0} name={1} {2}", phones.FirstOrDefault(), request.Name, request.SurName));
                var guest = phones.Select(p => state.FindByPhone(p)).FirstOrDefault(g => g != null)
                            ?? state.FindCard(request.ExternalId)?.Item1
                            ?? state.FindByEmail(request.Email);
                if (guest == null)
                {
                    if (phones.Count == 0)
                    {
                        throw BadRequest("A phone number is needed to register a guest.");
                    }

                    var name = string.Join(" ", new[] { request.Name, request.SurName }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
                    guest = state.AddGuest(name.Length > 0 ? name : "Guest " + phones[0], phones[0].Trim(), request.Email);
                    if (!string.IsNullOrWhiteSpace(request.ExternalId))
                    {
                        guest.cards.Add(new GuestCard { ExternalId = request.ExternalId.Trim(), IdType = JalneLioExternalIdType.CardNumber });
                    }
                }

                return new CreateUserResult { LoginEntryId = guest.Id };
            }
        }

        private void CheckCardFree(string externalId, string phone)
        {
            var owner = state.FindCard(externalId);
            if (owner != null && !LoyaltyState.SamePhone(LoyaltyState.PhoneDigits(owner.Item1.Phone), LoyaltyState.PhoneDigits(phone)))
            {
                // The contract has no reason for "card belongs to someone else"; the message says it.
                throw Fault(JalneLioFaultReason.BraratroCardIsDisabled, Fmt(
                    "Card {0} already belongs to another guest and cannot be bound to phone {1}.", externalId, phone));
            }
        }

        // ---------------------------------------------------------------- settings, monitoring

        public FrontSettings GetFrontSettings(string organizationId)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("GetFrontSettings organization={0}", organizationId));
                return state.FrontSettings;
            }
        }

        public DeliverySettings GetDeliverySettings(string organizationId)
        {
            lock (state.SyncRoot)
            {
                state.Record(Fmt("GetDeliverySettings organization={0}", organizationId));
                return state.DeliverySettings;
            }
        }

        public void UploadFrontSelfDiagnosticInfoData(FrontSelfDiagnosticInfo info)
        {
            lock (state.SyncRoot)
            {
                Require(info, "UploadFrontSelfDiagnosticInfoData");
                state.Record(Fmt("UploadFrontSelfDiagnosticInfoData computer={0} date={1:yyyy-MM-dd} paidOrders={2}", info.ComputerName, info.StatisticDate, info.PaidOrdersCount));
                state.diagnostics.Add(info);
            }
        }

        public LogEventsResult LogEvents(PosEvent[] events)
        {
            lock (state.SyncRoot)
            {
                var received = (events ?? new PosEvent[0]).Where(e => e != null).ToArray();
                state.Record(Fmt("LogEvents count={0}", received.Length));
                state.posEvents.AddRange(received);
                return new LogEventsResult { ResultCode = "ok", Message = Fmt("{0} events stored", received.Length) };
            }
        }

        // ---------------------------------------------------------------- helpers: guests

        private static bool IsPhoneType(JalneLioExternalIdType type)
        {
            return type == JalneLioExternalIdType.Phone || type == JalneLioExternalIdType.PhoneNumber || type == JalneLioExternalIdType.CellPhone;
        }

        /// <summary>The kind a newly bound card is stored (and later answered) with.</summary>
        private static JalneLioExternalIdType StoredType(JalneLioExternalIdType type)
        {
            switch (type)
            {
                case JalneLioExternalIdType.Barcode:
                case JalneLioExternalIdType.Barcode8:
                    return JalneLioExternalIdType.Barcode;
                case JalneLioExternalIdType.Qr:
                case JalneLioExternalIdType.QrCode:
                    return JalneLioExternalIdType.Qr;
                case JalneLioExternalIdType.Default:
                case JalneLioExternalIdType.Card:
                case JalneLioExternalIdType.CardTrack2:
                case JalneLioExternalIdType.MagneticCard:
                case JalneLioExternalIdType.Magnetic:
                case JalneLioExternalIdType.RegularCard:
                case JalneLioExternalIdType.DiscountCard:
                    return JalneLioExternalIdType.CardNumber;
                default:
                    return type;
            }
        }

        /// <summary>A card (any kind of card id), or a phone when the id type is a phone.</summary>
        private Match FindByCard(string externalId, JalneLioExternalIdType idType)
        {
            if (IsPhoneType(idType))
            {
                return FindByPhone(externalId);
            }

            var match = TryCard(externalId);
            if (match != null)
            {
                return match;
            }

            // A guest without a card answers with the phone as its id; that id comes back here.
            var digits = LoyaltyState.PhoneDigits(externalId);
            if (digits.Length >= 10 && (externalId ?? "").Trim().TrimStart('+').All(char.IsDigit))
            {
                var guest = state.guests.FirstOrDefault(g => LoyaltyState.PhoneDigits(g.Phone) == digits);
                if (guest != null)
                {
                    return Identity(guest);
                }
            }

            throw Fault(JalneLioFaultReason.JalneLioCardNotFound, Fmt("Card {0} not found.", externalId));
        }

        /// <summary>The card's guest, null for an unknown card; faults for a disabled or not yet activated card.</summary>
        private Match TryCard(string externalId)
        {
            var found = state.FindCard(externalId);
            if (found == null)
            {
                if (!string.IsNullOrWhiteSpace(externalId) && state.pendingBindings.Any(p => SameId(p.ExternalId, externalId.Trim())))
                {
                    throw Fault(JalneLioFaultReason.JalneLioNotActivated, Fmt("Card {0} is waiting for its activation code.", externalId));
                }

                return null;
            }

            if (found.Item2.Disabled)
            {
                throw Fault(JalneLioFaultReason.BraratroCardIsDisabled, Fmt("Card {0} is disabled.", externalId));
            }

            return new Match { Guest = found.Item1, ExternalId = found.Item2.ExternalId, IdType = found.Item2.IdType };
        }

        private Match FindByPhone(string phone)
        {
            var guest = state.FindByPhone(phone);
            if (guest == null)
            {
                throw Fault(JalneLioFaultReason.FaultReasonUserNotFoundByPhone, Fmt("No guest with phone {0}.", phone));
            }

            return Identity(guest);
        }

        private Match FindByScope(string number, UserSearchScope scope)
        {
            switch (scope)
            {
                case UserSearchScope.PhoneNumber:
                case UserSearchScope.RegisteredUserPhoneNumber:
                case UserSearchScope.ByPhoneOnly:
                    return FindByPhone(number);
                case UserSearchScope.ByEmail:
                case UserSearchScope.ByLogin:
                case UserSearchScope.Auto:
                    var guest = (scope == UserSearchScope.Auto ? TryCard(number)?.Guest : null)
                                ?? (scope != UserSearchScope.ByEmail ? state.FindByPhone(number) : null)
                                ?? state.FindByEmail(number);
                    if (guest == null)
                    {
                        throw Fault(JalneLioFaultReason.JalneLioCardNotFound, Fmt("No guest found by {0} ({1}).", number, scope));
                    }

                    return scope == UserSearchScope.Auto ? TryCard(number) ?? Identity(guest) : Identity(guest);
                default:
                    return FindByCard(number, JalneLioExternalIdType.Default);
            }
        }

        /// <summary>A guest found without a card id is answered with its first usable card, else its phone.</summary>
        private static Match Identity(Guest guest)
        {
            var card = guest.cards.FirstOrDefault(c => !c.Disabled);
            return card != null
                ? new Match { Guest = guest, ExternalId = card.ExternalId, IdType = card.IdType }
                : new Match { Guest = guest, ExternalId = guest.Phone, IdType = JalneLioExternalIdType.PhoneNumber };
        }

        private static GuestWallet WalletFor(Guest guest, string paymentCode, Guid walletId)
        {
            return (string.IsNullOrEmpty(paymentCode) ? null : guest.wallets.FirstOrDefault(w => string.Equals(w.PaymentCode, paymentCode, StringComparison.OrdinalIgnoreCase)))
                   ?? (walletId == Guid.Empty ? null : guest.wallets.FirstOrDefault(w => w.Id == walletId))
                   ?? guest.BonusWallet;
        }

        private static decimal Spendable(Guest guest, GuestWallet wallet)
        {
            return wallet.Balance >= guest.IssueLevel ? Math.Max(0, wallet.Balance) : 0;
        }

        // ---------------------------------------------------------------- helpers: orders

        /// <summary>Binds the order to the guest unless another guest has payments on it.</summary>
        private OrderRecord BindOrder(string orderId, Match match)
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return null;
            }

            var order = state.GetOrCreateOrder(orderId.Trim());
            if (order.GuestId != match.Guest.Id && (order.GuestId == null || !HasActivePayments(order, order.GuestId.Value)))
            {
                order.activatedKeywords.Clear();
                order.GuestId = match.Guest.Id;
                order.CardExternalId = match.ExternalId;
                order.CardExternalIdType = match.IdType;
            }

            return order;
        }

        private Match BoundMatch(OrderRecord order)
        {
            var guest = state.GuestById(order.GuestId);
            return guest == null ? null : new Match { Guest = guest, ExternalId = order.CardExternalId, IdType = order.CardExternalIdType };
        }

        private static void Unbind(OrderRecord order)
        {
            order.GuestId = null;
            order.CardExternalId = null;
            order.CardExternalIdType = JalneLioExternalIdType.Default;
            order.activatedKeywords.Clear();
        }

        private static bool IsPayment(LoyaltyOperation operation)
        {
            return operation.ReversalOf == null && (operation.Kind == OperationKinds.Pay || operation.Kind == OperationKinds.PayFreeProduct);
        }

        private bool HasActivePayments(OrderRecord order, Guid guestId)
        {
            return state.operations.Any(o => IsPayment(o) && o.GuestId == guestId && SameId(o.OrderId, order.OrderId) && o.Remaining > 0);
        }

        private decimal PaidOnOrder(OrderRecord order, Guid guestId)
        {
            return state.operations.Where(o => IsPayment(o) && o.GuestId == guestId && SameId(o.OrderId, order.OrderId)).Sum(o => o.Remaining);
        }

        private static IEnumerable<GuestKeyword> ActivatedKeywords(OrderRecord order, Guest guest)
        {
            return order == null || order.GuestId != guest.Id
                ? Enumerable.Empty<GuestKeyword>()
                : guest.keywords.Where(k => order.activatedKeywords.Contains(k.Word));
        }

        private decimal FreeProductsLeft(OrderRecord order, Guest guest)
        {
            var allowance = ActivatedKeywords(order, guest).Where(k => k.IsFreeProduct).Sum(k => k.FreeProductSum);
            var used = state.operations.Where(o => o.Kind == OperationKinds.PayFreeProduct && o.ReversalOf == null && o.GuestId == guest.Id && SameId(o.OrderId, order.OrderId)).Sum(o => o.Remaining);
            return Math.Max(0, allowance - used);
        }

        private static decimal OrderSum(JalneLioOrderInfo orderInfo)
        {
            return orderInfo.FullSum != 0 ? orderInfo.FullSum : (orderInfo.Items ?? new List<JalneLioOrderItem>()).Sum(i => Net(i));
        }

        /// <summary>What the item costs after the POS's discounts (its sum when that is not filled in).</summary>
        private static decimal Net(JalneLioOrderItem item)
        {
            return item.SumAfterDiscount != 0 || item.Sum == 0 ? item.SumAfterDiscount : item.Sum;
        }

        private LoyaltyOperation AddOperation(string kind, Match match, GuestWallet wallet, string orderId, decimal sum, decimal balanceChange, Guid transactionId)
        {
            if (wallet != null)
            {
                wallet.Balance += balanceChange;
            }

            var operation = new LoyaltyOperation
            {
                Id = Guid.NewGuid(),
                Time = DateTime.Now,
                Kind = kind,
                GuestId = match.Guest.Id,
                WalletId = wallet?.Id ?? Guid.Empty,
                OrderId = orderId,
                CardExternalId = match.ExternalId,
                CardExternalIdType = match.IdType,
                Sum = sum,
                BalanceChange = balanceChange,
                ExternalTransactionId = transactionId,
            };
            state.operations.Add(operation);
            return operation;
        }

        /// <summary>Gives back (payments) or takes back (bonus, refill) part of an operation.</summary>
        private void Reverse(LoyaltyOperation operation, decimal amount)
        {
            var guest = state.GuestById(operation.GuestId);
            var wallet = guest.wallets.FirstOrDefault(w => w.Id == operation.WalletId);
            var kind = operation.Kind == OperationKinds.Bonus ? OperationKinds.BonusReversal
                : operation.Kind == OperationKinds.Refill ? OperationKinds.RefillReversal
                : OperationKinds.Refund;
            var change = operation.BalanceChange == 0 ? 0 : -Math.Sign(operation.BalanceChange) * amount;
            operation.Reversed += amount;
            var match = new Match { Guest = guest, ExternalId = operation.CardExternalId, IdType = operation.CardExternalIdType };
            AddOperation(kind, match, wallet, operation.OrderId, amount, change, operation.ExternalTransactionId).ReversalOf = operation.Id;
        }

        // ---------------------------------------------------------------- helpers: answers

        private JalneLioCardInfo BuildCardInfo(Match match, JalneLioOrderInfo orderInfo, OrderRecord order, string paymentCode)
        {
            var guest = match.Guest;
            var wallet = WalletFor(guest, paymentCode, Guid.Empty);
            var keywords = ActivatedKeywords(order, guest).ToList();
            var discountKeywords = keywords.Where(k => !k.IsFreeProduct).ToList();
            var percent = guest.DiscountPercent + discountKeywords.Sum(k => k.DiscountPercent);
            var discountName = (guest.DiscountName ?? Fmt("Discount {0:0.##}%", guest.DiscountPercent))
                               + string.Concat(discountKeywords.Select(k => Fmt(" + {0} {1:0.##}%", k.Word, k.DiscountPercent)));
            var info = new JalneLioCardInfo
            {
                CardExternalId = match.ExternalId,
                CardExternalIdType = match.IdType,
                CurrentBalance = wallet.Balance,
                MaxPaymentSum = Spendable(guest, wallet),
                MaxPaymentPercent = 100,
                MinBalanceForPayment = guest.IssueLevel,
                AllowPaymentWithoutPhoto = guest.AllowPaymentWithoutPhoto,
                BonusPercent = guest.BonusPercent,
                PrintableComment = Fmt("{0}: {1} {2:0.00}", guest.Name, wallet.Name, wallet.Balance),
                DiscountCodes = guest.DiscountCodes != null && guest.DiscountCodes.Length > 0 ? guest.DiscountCodes : null,
                DiscountInfo = percent > 0 ? new CardDiscountInfo { Type = DiscountType.Conventional, Name = discountName, Ratio = percent / 100 } : null,
                UserData = new JalneLioUserData
                {
                    FullName = guest.Name,
                    Birthday = guest.Birthday,
                    FirstVisit = guest.FirstVisit,
                    VisitsCount = guest.VisitsCount,
                    HasPhoto = guest.Photo != null,
                    LoginEntryId = guest.Id,
                },
            };

            if (orderInfo == null || order == null)
            {
                return info;
            }

            var items = orderInfo.Items ?? new List<JalneLioOrderItem>();
            var fullSum = OrderSum(orderInfo);
            var payable = items.Count == 0 ? fullSum : items.Where(i => i.CanBePayedWithJalneLio != false).Sum(i => Net(i));
            var paid = PaidOnOrder(order, guest.Id);
            var freeLeft = wallet.IsBonus ? FreeProductsLeft(order, guest) : 0;
            info.OrderId = orderInfo.OrderId;
            info.OrderSum = fullSum;
            info.PaymentSum = order.AppPaymentSum;
            info.OrderSumToPay = Math.Max(0, fullSum - paid);
            info.MaxPaymentSum = Math.Max(0, Math.Min(Spendable(guest, wallet) + freeLeft, Math.Min(payable, fullSum) - paid));
            info.BonusSum = Money(Math.Max(0, fullSum - paid) * guest.BonusPercent / 100);
            info.FreeProductsSum = freeLeft;
            info.PromoCode = order.PromoCode;

            // Campaigns: the card's percent discount on every item's sum, each discount keyword
            // likewise, and each free product found in the order.
            var campaigns = new List<DiscountMarketingCampaignInfo>();
            AddPercentCampaign(campaigns, guest.DiscountName ?? Fmt("Discount {0:0.##}%", guest.DiscountPercent), guest.DiscountPercent, items);
            foreach (var keyword in discountKeywords)
            {
                AddPercentCampaign(campaigns, Fmt("Keyword {0}: {1:0.##}%", keyword.Word, keyword.DiscountPercent), keyword.DiscountPercent, items);
            }

            if (info.DiscountInfo != null)
            {
                info.DiscountInfo.Sum = campaigns.Sum(c => c.TotalDiscount);
            }

            // Free products are discounts the loyalty payment covers (ProductDiscounts): the plug-in
            // adds a loyalty payment item for their total. The percent discount is applied by the
            // POS itself (DiscountInfo), so it is not repeated there.
            var productDiscounts = new Dictionary<Guid, ProductDiscountInfo>();
            foreach (var keyword in keywords.Where(k => k.IsFreeProduct))
            {
                var item = items.FirstOrDefault(i => keyword.FreeProducts.Contains(i.ProductCode, StringComparer.OrdinalIgnoreCase) && !productDiscounts.ContainsKey(i.Id));
                if (item == null)
                {
                    continue;
                }

                var unitPrice = item.Amount > 0 ? Net(item) / item.Amount : Net(item);
                var discount = Money(Math.Min(unitPrice, keyword.FreeProductSum));
                productDiscounts[item.Id] = new ProductDiscountInfo { Discount = discount, Amount = Math.Min(1, item.Amount) };
                campaigns.Add(new DiscountMarketingCampaignInfo
                {
                    Name = Fmt("Keyword {0}: free {1}", keyword.Word, keyword.FreeProductName ?? item.ProductName),
                    TotalDiscount = discount,
                    BillComment = Fmt("{0} free with keyword {1}", item.ProductName, keyword.Word),
                    Operations = new[] { new DiscountMarketingCampaignOperationInfo { Name = item.ProductName, Discount = discount, Comment = "free product" } },
                });
            }

            info.ProductDiscounts = productDiscounts.Count > 0 ? productDiscounts : null;
            info.DiscountMarketingCampaigns = campaigns.Count > 0 ? campaigns.ToArray() : null;
            return info;
        }

        private static void AddPercentCampaign(List<DiscountMarketingCampaignInfo> campaigns, string name, decimal percent, List<JalneLioOrderItem> items)
        {
            if (percent <= 0)
            {
                return;
            }

            var operations = items
                .Select(i => new DiscountMarketingCampaignOperationInfo { Name = i.ProductName, Discount = Money(i.Sum * percent / 100), Comment = Fmt("{0:0.##}% of {1:0.00}", percent, i.Sum) })
                .Where(o => o.Discount != 0)
                .ToArray();
            if (operations.Length == 0)
            {
                return;
            }

            var total = operations.Sum(o => o.Discount);
            campaigns.Add(new DiscountMarketingCampaignInfo
            {
                Name = name,
                TotalDiscount = total,
                BillComment = Fmt("{0}: -{1:0.00}", name, total),
                Operations = operations,
            });
        }

        private static JalneLioOperationResult Result(Guid operationId, decimal sum, Match match, GuestWallet wallet, string footer)
        {
            return new JalneLioOperationResult
            {
                OperationId = operationId,
                OperationSum = sum,
                CardExternalId = match.ExternalId,
                CardExternalIdType = match.IdType,
                CurrentBalance = wallet.Balance,
                BonusPercent = match.Guest.BonusPercent,
                ChequeFooterXml = footer,
            };
        }

        private string NewPromoCode()
        {
            string code;
            do
            {
                var chars = Enumerable.Range(0, 8).Select(_ => PromoCodeAlphabet[random.Next(PromoCodeAlphabet.Length)]).ToArray();
                code = new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
            }
            while (state.orders.Values.Any(o => o.PromoCode == code));

            return code;
        }

        /// <summary>Cheque footer markup (the host's print elements: left, f0, pair).</summary>
        private static string Footer(params object[] lines)
        {
            return new XElement("left", lines).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Pair(string left, decimal sum)
        {
            return new XElement("pair", new XAttribute("left", left), new XAttribute("right", sum.ToString("0.00", Inv)));
        }

        private static decimal Money(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        private static bool SameId(string a, string b)
        {
            return a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string Fmt(string format, params object[] args)
        {
            return string.Format(Inv, format, args);
        }

        // ---------------------------------------------------------------- faults

        internal static FaultException<JalneLioServiceFault> Fault(JalneLioFaultReason reason, string message)
        {
            return new FaultException<JalneLioServiceFault>(new JalneLioServiceFault { FaultReason = reason, Message = message }, new FaultReason(message));
        }

        /// <summary>A request that cannot be processed at all (missing order id, negative sum...).</summary>
        internal static FaultException<JalneLioPosServiceFault> BadRequest(string message)
        {
            return new FaultException<JalneLioPosServiceFault>(new JalneLioPosServiceFault { Message = message }, new FaultReason(message));
        }

        private static void Require(object request, string operation)
        {
            if (request == null)
            {
                throw BadRequest(operation + ": the request is missing.");
            }
        }

        private static void RequireOrder(JalneLioOrderInfo orderInfo, string operation)
        {
            Require(orderInfo, operation);
            RequireOrder(orderInfo.OrderId, operation);
        }

        private static void RequireOrder(string orderId, string operation)
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                throw BadRequest(operation + ": the order id is missing.");
            }
        }
    }

    /// <summary>The POS server's configuration service: answers pings and keeps the settings pushed to it.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single,
        IncludeExceptionDetailInFaults = true)]
    public sealed class PosConfigurationServiceStandIn : IJalneLioPosConfigurationService
    {
        private readonly LoyaltyState state;

        public PosConfigurationServiceStandIn(LoyaltyState state)
        {
            this.state = state ?? throw new ArgumentNullException(nameof(state));
        }

        public void Ping()
        {
            lock (state.SyncRoot)
            {
                state.Record("PosConfiguration.Ping");
                state.ConfigurationPingCount++;
            }
        }

        public void UpdateSettings(JalneLioPosSettings settings)
        {
            lock (state.SyncRoot)
            {
                if (settings == null)
                {
                    throw JalneLioServiceStandIn.BadRequest("UpdateSettings: the settings are missing.");
                }

                state.Record(string.Format(CultureInfo.InvariantCulture, "PosConfiguration.UpdateSettings organization={0} mainServer={1} version={2}",
                    settings.OrganizationId, settings.MainServerHost, settings.RmsVersion));
                state.posSettings.Add(settings);
            }
        }
    }
}
