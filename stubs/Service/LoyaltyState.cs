// Stand-in for the remote loyalty service: its in-memory state (guests, wallets, operations, orders, received data) and the data file it is loaded from.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using jalneLio.Pos.Contracts.Data;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.CardMask;

namespace JalneLio.ServiceStandIn
{
    /// <summary>A guest of the loyalty program. Read it under <see cref="LoyaltyState.SyncRoot"/> while the service runs.</summary>
    public sealed class Guest
    {
        internal readonly List<GuestCard> cards = new List<GuestCard>();
        internal readonly List<GuestWallet> wallets = new List<GuestWallet>();
        internal readonly List<GuestKeyword> keywords = new List<GuestKeyword>();

        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public string Phone { get; internal set; }
        public string Email { get; internal set; }
        public DateTime? Birthday { get; internal set; }
        public DateTime? FirstVisit { get; internal set; }
        public int VisitsCount { get; internal set; }
        public decimal DiscountPercent { get; internal set; }
        public string DiscountName { get; internal set; }
        public decimal BonusPercent { get; internal set; }
        public decimal IssueLevel { get; internal set; }
        public bool AllowPaymentWithoutPhoto { get; internal set; }
        public byte[] Photo { get; internal set; }
        public string[] DiscountCodes { get; internal set; }
        public IReadOnlyList<GuestCard> Cards => cards;
        public IReadOnlyList<GuestWallet> Wallets => wallets;
        public IReadOnlyList<GuestKeyword> Keywords => keywords;
        public GuestWallet BonusWallet => wallets.First(w => w.IsBonus);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} (phone {1}; cards {2}; {3})", Name, Phone,
                string.Join(", ", cards.Select(c => c.ExternalId + (c.Disabled ? " [disabled]" : ""))),
                string.Join(", ", wallets.Select(w => w.ToString())));
        }
    }

    public sealed class GuestCard
    {
        public string ExternalId { get; internal set; }
        public JalneLioExternalIdType IdType { get; internal set; }
        public bool Disabled { get; internal set; }
    }

    public sealed class GuestWallet
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public decimal Balance { get; internal set; }
        public bool IsBonus { get; internal set; }

        /// <summary>Pay and card look-ups with this PaymentTypeCode use this wallet.</summary>
        public string PaymentCode { get; internal set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00}", Name, Balance);
        }
    }

    /// <summary>A keyword the guest activated: a free product (FreeProducts not empty) or an extra discount.</summary>
    public sealed class GuestKeyword
    {
        public string Word { get; internal set; }
        public string[] FreeProducts { get; internal set; }
        public string FreeProductName { get; internal set; }
        public decimal FreeProductSum { get; internal set; }
        public decimal DiscountPercent { get; internal set; }
        public decimal MinOrderSum { get; internal set; }
        public bool IsFreeProduct => FreeProducts.Length > 0;

        /// <summary>The paid order the keyword was used on; null while unused.</summary>
        public string UsedOnOrder { get; internal set; }
    }

    public static class OperationKinds
    {
        public const string Pay = "Pay";
        /// <summary>The part of a payment covered by an activated free-product keyword (no wallet).</summary>
        public const string PayFreeProduct = "PayFreeProduct";
        public const string Refund = "Refund";
        public const string Refill = "Refill";
        public const string RefillReversal = "RefillReversal";
        public const string Bonus = "Bonus";
        public const string BonusReversal = "BonusReversal";
    }

    /// <summary>One money movement. Sum is positive; BalanceChange is what it did to the wallet.</summary>
    public sealed class LoyaltyOperation
    {
        public Guid Id { get; internal set; }
        public DateTime Time { get; internal set; }
        public string Kind { get; internal set; }
        public Guid GuestId { get; internal set; }
        public Guid WalletId { get; internal set; }
        public string OrderId { get; internal set; }
        public string CardExternalId { get; internal set; }
        public JalneLioExternalIdType CardExternalIdType { get; internal set; }
        public decimal Sum { get; internal set; }
        public decimal BalanceChange { get; internal set; }
        public Guid ExternalTransactionId { get; internal set; }

        /// <summary>How much of Sum was reversed later (refund, abort).</summary>
        public decimal Reversed { get; internal set; }

        /// <summary>Set on reversals: the operation reversed.</summary>
        public Guid? ReversalOf { get; internal set; }

        public decimal Remaining => Sum - Reversed;

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00} order {2} card {3} balance change {4:+0.00;-0.00;0.00}{5}",
                Kind, Sum, OrderId, CardExternalId, BalanceChange, Reversed != 0 ? string.Format(CultureInfo.InvariantCulture, " (reversed {0:0.00})", Reversed) : "");
        }
    }

    /// <summary>What the service knows of one POS order.</summary>
    public sealed class OrderRecord
    {
        internal readonly List<string> activatedKeywords = new List<string>();

        public string OrderId { get; internal set; }

        /// <summary>The guest the order is bound to (null when unbound) and the card it was bound with.</summary>
        public Guid? GuestId { get; internal set; }
        public string CardExternalId { get; internal set; }
        public JalneLioExternalIdType CardExternalIdType { get; internal set; }
        public string PromoCode { get; internal set; }
        /// <summary>The bonus the guest chose in the app to pay for this order, until the front charges it.</summary>
        public decimal AppPaymentSum { get; internal set; }
        public decimal LastSum { get; internal set; }
        public DateTime? PaidTime { get; internal set; }
        public string DividedFrom { get; internal set; }
        public IReadOnlyList<string> ActivatedKeywords => activatedKeywords;
    }

    /// <summary>A card waiting for its activation code (BindExternalId).</summary>
    public sealed class PendingBinding
    {
        public string Code { get; internal set; }
        public string ExternalId { get; internal set; }
        public JalneLioExternalIdType ExternalIdType { get; internal set; }
        public string Phone { get; internal set; }
    }

    /// <summary>
    /// The whole state of the loyalty service stand-in. The service changes it under
    /// <see cref="SyncRoot"/>; the list properties return snapshots.
    /// </summary>
    public sealed class LoyaltyState
    {
        internal readonly List<Guest> guests = new List<Guest>();
        internal readonly List<LoyaltyOperation> operations = new List<LoyaltyOperation>();
        internal readonly Dictionary<string, OrderRecord> orders = new Dictionary<string, OrderRecord>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<PendingBinding> pendingBindings = new List<PendingBinding>();
        internal readonly List<PosEvent> posEvents = new List<PosEvent>();
        internal readonly List<FrontSelfDiagnosticInfo> diagnostics = new List<FrontSelfDiagnosticInfo>();
        internal readonly List<JalneLioPosSettings> posSettings = new List<JalneLioPosSettings>();
        internal readonly List<OrderDividedByCashRegistersInfo> dividedOrders = new List<OrderDividedByCashRegistersInfo>();
        internal readonly List<string> calls = new List<string>();

        public object SyncRoot { get; } = new object();
        public FrontSettings FrontSettings { get; private set; }
        public DeliverySettings DeliverySettings { get; private set; }
        public decimal NewGuestBonusPercent { get; private set; }
        public decimal PromoCodeMinOrderSum { get; private set; }
        public int PingCount { get; internal set; }
        public int ConfigurationPingCount { get; internal set; }

        public IReadOnlyList<Guest> Guests => Snapshot(guests);
        public IReadOnlyList<LoyaltyOperation> Operations => Snapshot(operations);
        public IReadOnlyList<OrderRecord> Orders { get { lock (SyncRoot) return orders.Values.ToArray(); } }
        public IReadOnlyList<PendingBinding> PendingBindings => Snapshot(pendingBindings);
        public IReadOnlyList<PosEvent> PosEvents => Snapshot(posEvents);
        public IReadOnlyList<FrontSelfDiagnosticInfo> Diagnostics => Snapshot(diagnostics);
        public IReadOnlyList<JalneLioPosSettings> PosSettings => Snapshot(posSettings);
        public IReadOnlyList<OrderDividedByCashRegistersInfo> DividedOrders => Snapshot(dividedOrders);

        /// <summary>Every service call received, in order, e.g. "Pay order=... card=... sum=100".</summary>
        public IReadOnlyList<string> Calls => Snapshot(calls);

        /// <summary>The guest with this card number or phone, or null.</summary>
        public Guest FindGuest(string cardOrPhone)
        {
            lock (SyncRoot)
            {
                return FindCard(cardOrPhone)?.Item1 ?? FindByPhone(cardOrPhone);
            }
        }

        /// <summary>Balance of the guest's wallet with this name (default: the bonus wallet).</summary>
        public decimal GetBalance(string cardOrPhone, string walletName = null)
        {
            lock (SyncRoot)
            {
                var guest = FindGuest(cardOrPhone) ?? throw new ArgumentException("No guest with card or phone " + cardOrPhone);
                var wallet = walletName == null
                    ? guest.BonusWallet
                    : guest.wallets.Single(w => string.Equals(w.Name, walletName, StringComparison.OrdinalIgnoreCase));
                return wallet.Balance;
            }
        }

        public OrderRecord GetOrder(string orderId)
        {
            lock (SyncRoot)
            {
                OrderRecord order;
                return orderId != null && orders.TryGetValue(orderId, out order) ? order : null;
            }
        }

        private IReadOnlyList<T> Snapshot<T>(List<T> list)
        {
            lock (SyncRoot)
            {
                return list.ToArray();
            }
        }

        // ---- look-ups used by the service (callers hold SyncRoot) ----

        internal Tuple<Guest, GuestCard> FindCard(string externalId)
        {
            if (string.IsNullOrWhiteSpace(externalId))
            {
                return null;
            }

            // A partner card's number comes as "cardType;idKind;id" (e.g. "jalneLioEvtazo;barCode;2980000000171").
            var id = externalId.Trim().Split(';').Last();
            foreach (var guest in guests)
            {
                var card = guest.cards.FirstOrDefault(c => string.Equals(c.ExternalId, id, StringComparison.OrdinalIgnoreCase));
                if (card != null)
                {
                    return Tuple.Create(guest, card);
                }
            }

            return null;
        }

        internal Guest FindByPhone(string phone)
        {
            var digits = PhoneDigits(phone);
            if (digits.Length == 0)
            {
                return null;
            }

            return guests.FirstOrDefault(g => SamePhone(PhoneDigits(g.Phone), digits));
        }

        internal Guest FindByEmail(string email)
        {
            return string.IsNullOrWhiteSpace(email)
                ? null
                : guests.FirstOrDefault(g => string.Equals(g.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal static string PhoneDigits(string phone)
        {
            return new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        /// <summary>Equal digits, or the same last ten digits (+7 916 ... and 8 916 ... are one phone).</summary>
        internal static bool SamePhone(string a, string b)
        {
            if (a.Length == 0 || b.Length == 0)
            {
                return false;
            }

            return a == b || (a.Length >= 10 && b.Length >= 10 && a.Substring(a.Length - 10) == b.Substring(b.Length - 10));
        }

        internal OrderRecord GetOrCreateOrder(string orderId)
        {
            OrderRecord order;
            if (!orders.TryGetValue(orderId, out order))
            {
                order = new OrderRecord { OrderId = orderId };
                orders.Add(orderId, order);
            }

            return order;
        }

        internal Guest GuestById(Guid? id)
        {
            return id == null ? null : guests.FirstOrDefault(g => g.Id == id.Value);
        }

        internal Guest AddGuest(string name, string phone, string email)
        {
            var guest = new Guest
            {
                Id = Guid.NewGuid(),
                Name = name,
                Phone = phone,
                Email = email,
                FirstVisit = DateTime.Today,
                BonusPercent = NewGuestBonusPercent,
                AllowPaymentWithoutPhoto = true,
                DiscountCodes = new string[0],
            };
            guest.wallets.Add(new GuestWallet { Id = Guid.NewGuid(), Name = "Bonus", IsBonus = true });
            guests.Add(guest);
            return guest;
        }

        internal void Record(string call)
        {
            calls.Add(call);
        }

        // ---- the data file ----

        /// <summary>Loads the state from a data file (format: see the comment at the top of guests.xml).</summary>
        public static LoyaltyState Load(string path)
        {
            var fullPath = Path.GetFullPath(path);
            return Parse(XDocument.Load(fullPath), Path.GetDirectoryName(fullPath));
        }

        public static LoyaltyState Parse(XDocument document, string baseDirectory)
        {
            var root = document.Root;
            if (root == null || root.Name.LocalName != "loyalty")
            {
                throw new FormatException("The data file's root element must be <loyalty>.");
            }

            var state = new LoyaltyState
            {
                NewGuestBonusPercent = Dec(root, "newGuestBonusPercent", 0),
                PromoCodeMinOrderSum = Dec(root, "promoCodeMinOrderSum", 0),
            };

            var front = root.Element("frontSettings") ?? new XElement("frontSettings");
            state.FrontSettings = new FrontSettings
            {
                MinDenominationForChange = (int)Dec(front, "minDenominationForChange", 0),
                SuggestReplenishForChange = Bool(front, "suggestReplenishForChange", false),
                PromoCodeLifetime = TimeSpan.Parse(Text(front, "promoCodeLifetime") ?? "00:15:00", CultureInfo.InvariantCulture),
                BarcodePrefix = Text(front, "barcodePrefix"),
                CardMasks = front.Elements("cardMask").Select(m => new CardMaskInfo
                {
                    MaskType = Enum<CardMaskInfoType>(m, "type"),
                    CardNumberMask = Text(m, "mask"),
                }).ToArray(),
            };

            var delivery = root.Element("deliverySettings") ?? new XElement("deliverySettings");
            state.DeliverySettings = new DeliverySettings
            {
                AuthorizationByClientEnabled = Bool(delivery, "authorizationByClientEnabled", false),
            };

            foreach (var element in root.Elements("guest"))
            {
                state.guests.Add(ParseGuest(element, baseDirectory));
            }

            var duplicate = state.guests.SelectMany(g => g.cards).GroupBy(c => c.ExternalId, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
            {
                throw new FormatException("Card " + duplicate.Key + " is given to more than one guest.");
            }

            return state;
        }

        private static Guest ParseGuest(XElement element, string baseDirectory)
        {
            var name = Text(element, "name") ?? throw new FormatException("A <guest> has no name.");
            var photo = Text(element, "photo");
            var guest = new Guest
            {
                Id = element.Attribute("id") != null ? Guid.Parse(Text(element, "id")) : Guid.NewGuid(),
                Name = name,
                Phone = Text(element, "phone"),
                Email = Text(element, "email"),
                Birthday = Date(element, "birthday"),
                FirstVisit = Date(element, "firstVisit"),
                VisitsCount = (int)Dec(element, "visits", 0),
                DiscountPercent = Dec(element, "discountPercent", 0),
                DiscountName = Text(element, "discountName"),
                BonusPercent = Dec(element, "bonusPercent", 0),
                IssueLevel = Dec(element, "issueLevel", 0),
                AllowPaymentWithoutPhoto = Bool(element, "allowPaymentWithoutPhoto", true),
                Photo = photo == null ? null : File.ReadAllBytes(Path.Combine(baseDirectory ?? ".", photo)),
                DiscountCodes = List(Text(element, "discountCodes")),
            };

            foreach (var card in element.Elements("card"))
            {
                guest.cards.Add(new GuestCard
                {
                    ExternalId = (Text(card, "id") ?? throw new FormatException(name + ": a <card> has no id.")).Trim(),
                    IdType = card.Attribute("type") != null ? Enum<JalneLioExternalIdType>(card, "type") : JalneLioExternalIdType.CardNumber,
                    Disabled = Bool(card, "disabled", false),
                });
            }

            foreach (var wallet in element.Elements("wallet"))
            {
                guest.wallets.Add(new GuestWallet
                {
                    Id = wallet.Attribute("id") != null ? Guid.Parse(Text(wallet, "id")) : Guid.NewGuid(),
                    Name = Text(wallet, "name") ?? "Wallet",
                    Balance = Dec(wallet, "balance", 0),
                    IsBonus = Bool(wallet, "bonus", false),
                    PaymentCode = Text(wallet, "paymentCode"),
                });
            }

            if (guest.cards.Count == 0 || guest.wallets.Count == 0)
            {
                throw new FormatException(name + ": a guest needs at least one <card> and one <wallet>.");
            }

            var bonusWallets = guest.wallets.Count(w => w.IsBonus);
            if (bonusWallets > 1)
            {
                throw new FormatException(name + ": only one wallet can be the bonus wallet.");
            }

            if (bonusWallets == 0)
            {
                guest.wallets[0].IsBonus = true;
            }

            foreach (var keyword in element.Elements("keyword"))
            {
                guest.keywords.Add(new GuestKeyword
                {
                    Word = Text(keyword, "word") ?? throw new FormatException(name + ": a <keyword> has no word."),
                    FreeProducts = List(Text(keyword, "freeProducts")),
                    FreeProductName = Text(keyword, "freeProductName"),
                    FreeProductSum = Dec(keyword, "freeProductSum", 0),
                    DiscountPercent = Dec(keyword, "discountPercent", 0),
                    MinOrderSum = Dec(keyword, "minOrderSum", 0),
                });
            }

            return guest;
        }

        private static string Text(XElement element, string attribute)
        {
            var value = (string)element.Attribute(attribute);
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static decimal Dec(XElement element, string attribute, decimal defaultValue)
        {
            var value = Text(element, attribute);
            return value == null ? defaultValue : decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        private static bool Bool(XElement element, string attribute, bool defaultValue)
        {
            var value = Text(element, attribute);
            return value == null ? defaultValue : bool.Parse(value);
        }

        private static DateTime? Date(XElement element, string attribute)
        {
            var value = Text(element, attribute);
            return value == null ? (DateTime?)null : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static T Enum<T>(XElement element, string attribute) where T : struct
        {
            T result;
            var value = Text(element, attribute);
            if (value == null || !System.Enum.TryParse(value, true, out result) || !System.Enum.IsDefined(typeof(T), result))
            {
                throw new FormatException(string.Format("<{0} {1}=\"{2}\">: not a {3} value.", element.Name, attribute, value, typeof(T).Name));
            }

            return result;
        }

        private static string[] List(string value)
        {
            return (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }
    }
}
