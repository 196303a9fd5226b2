using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio.Payment;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Карта, информация о которой пришла с сервера iiko.net.
    /// </summary>
    public sealed class JalneLioCard : ICardInfo
    {
        /// <summary>
        /// Тип карты.
        /// </summary>
        public const string Type = "jalneLio";

        private readonly JalneLioCardIdentity identity;
        private readonly decimal balance;
        private readonly decimal paymentSum;
        private readonly string printableComment;
        private readonly decimal maxPaymentPercent;
        private readonly decimal requiredChequeSum;
        private readonly decimal minBalanceForPayment;
        private readonly JalneLioUserData userData;
        private readonly string promoCode;
        private readonly bool allowPaymentWithoutPhoto;
        /// <summary>
        /// Keyed by discount type id; may be null, which TotalDiscountSum treats as zero.
        /// </summary>
        private readonly Dictionary<Guid, DiscountSumAndAmount> discountSums;
        private readonly JalneLioDiscountInfo discountInfo;
        private readonly bool isOffline;
        private readonly IReadOnlyList<DiscountMarketingCampaign> discountMarketingCampaigns;
        private readonly decimal? maxPaymentSum;
        private readonly bool hidePayBonusesConfirmationDialog;
        private readonly bool isPaymentDisabled;
        private readonly IReadOnlyList<BraratroPaymentItem> paymentItems;
        private readonly IReadOnlyList<string> rmsDiscountCodes;
        private readonly decimal orderSum;

        /// <summary>
        /// Баланс карты.
        /// </summary>
        public decimal Balance
        {
            get { return balance; }
        }

        /// <summary>
        /// Сумма, которую можно провести или пользователь получил бонусов (если измерение скидочное).
        /// </summary>
        public decimal PaymentSum
        {
            get { return paymentSum; }
        }

        /// <summary>
        /// Комментарий, выводимый пользователю.
        /// </summary>
        public string PrintableComment
        {
            get { return printableComment; }
        }

        /// <summary>
        /// Максимальный процент оплаты платежной системой (вся сумма заказа / указанный процент = максимальная сумма оплаты).
        /// </summary>
        public decimal MaxPaymentPercent
        {
            get { return maxPaymentPercent; }
        }

        /// <summary>
        /// Минимальная сумма чека, для которой можно оплатить картой.
        /// </summary>
        public decimal RequiredChequeSum
        {
            get { return requiredChequeSum; }
        }

        /// <summary>
        /// Минимальный баланс, который должен быть на карте для проведения перечисления.
        /// </summary>
        public decimal MinBalanceForPayment
        {
            get { return minBalanceForPayment; }
        }

        /// <summary>
        /// Информация о зарегистрированном к карте человеке.
        /// </summary>
        public JalneLioUserData UserData
        {
            get { return userData; }
        }

        /// <summary>
        /// "Промо-код", предоставленный платежной системой iiko.net (не используется).
        /// </summary>
        public string PromoCode
        {
            get { return promoCode; }
        }
        
        /// <summary>
        /// Разрешена оплата без вызова делегата на получения фото при идентификации пользователя.
        /// </summary>
        public bool AllowPaymentWithoutPhoto
        {
            get { return allowPaymentWithoutPhoto; }
        }

        /// <summary>
        /// Суммы скидки по каждому типу.
        /// </summary>
        public Dictionary<Guid, DiscountSumAndAmount> DiscountSums
        {
            get { return discountSums; }
        }

        /// <summary>
        /// Суммарная скидка по событию.
        /// </summary>
        public decimal TotalDiscountSum
        {
            // Null DiscountSums gives 0; example: sums 10 and 15.5 give 25.5.
            get { return DiscountSums?.Values.Sum(x => x.DiscountSum) ?? 0m; }
        }

        /// <summary>
        /// Скрывать ли диалоги с запросами подтверждения списания бонусов в RMS.
        /// Для случаев, когда списание осуществляется автоматически, а не по решению кассира.
        /// </summary>
        public bool HidePayBonusesConfirmationDialog
        {
            get { return hidePayBonusesConfirmationDialog; }
        }
        
        /// <summary>
        /// Запрет оплаты картой лояльности
        /// </summary>
        public bool IsPaymentDisabled
        {
            get { return isPaymentDisabled; }
        }

        public JalneLioDiscountInfo DiscountInfo
        {
            get { return discountInfo; }
        }

        public JalneLioCardIdentity Identity
        {
            get { return identity; }
        }

        /// <summary>
        /// Карта была получена в режиме офлайн.
        /// </summary>
        public bool IsOffline
        {
            get { return isOffline; }
        }

        /// <summary>
        /// Коллекция рекламных кампаний по скидке
        /// </summary>
        public IReadOnlyList<DiscountMarketingCampaign> DiscountMarketingCampaigns
        {
            get { return discountMarketingCampaigns; }
        }

        /// <summary>
        /// Коллекция объеков оплаты.
        /// </summary>
        public IReadOnlyList<BraratroPaymentItem> PaymentItems
        {
            get { return paymentItems; }
        }

        /// <summary>
        /// Коллекция кодов применения скидок RMS
        /// </summary>
        public IReadOnlyList<string> RmsDiscountCodes
        {
            get { return rmsDiscountCodes; }
        }

        /// <summary>
        /// Максимальная возможная сумма списания бонусов.
        /// </summary>
        public decimal? MaxPaymentSum
        {
            get { return maxPaymentSum; }
        }

        public decimal OrderSum
        {
            get { return orderSum; }
        }

        /// <summary>
        /// Конструктор-заглушка для сериализации-десериализации.
        /// </summary>
        [UsedImplicitly]
        private JalneLioCard()
        {
            // Keeps DiscountInfo non-null after deserialization, as the identity-only constructor
            // does.
            discountInfo = new JalneLioDiscountInfo();
        }

        /// <summary>
        /// Builds a card with only an identity: balances and sums stay 0 and collections stay null.
        /// </summary>
        public JalneLioCard(JalneLioCardIdentity identity, bool isOffline = false)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            this.identity = identity;
            this.isOffline = isOffline;
            // Only this constructor and the serializer one guarantee a non-null DiscountInfo; the
            // full constructor stores whatever is passed.
            discountInfo = new JalneLioDiscountInfo();
        }

        /// <summary>
        /// Only identity is checked; every reference argument, including discountInfo, may be null
        /// and is stored as given.
        /// </summary>
        public JalneLioCard(
            JalneLioCardIdentity identity,
            decimal balance,
            decimal paymentSum,
            string printableComment,
            string promoCode,
            decimal maxPaymentPercent,
            decimal requiredChequeSum,
            decimal minBalanceForPayment,
            bool allowPaymentWithoutPhoto,
            JalneLioUserData userData,
            JalneLioDiscountInfo discountInfo,
            Dictionary<Guid, DiscountSumAndAmount> discountSums,
            IReadOnlyList<DiscountMarketingCampaign> discountMarketingCampaigns,
            decimal? maxPaymentSum,
            bool hidePayBonusesConfirmationDialog,
            bool isPaymentDisabled,
            IReadOnlyList<BraratroPaymentItem> paymentItems,
            IReadOnlyList<string> rmsDiscountCodes,
            decimal orderSum)
        {
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            this.identity = identity;
            this.balance = balance;
            this.paymentSum = paymentSum;
            this.printableComment = printableComment;

            this.promoCode = promoCode;
            this.maxPaymentPercent = maxPaymentPercent;
            this.requiredChequeSum = requiredChequeSum;
            this.minBalanceForPayment = minBalanceForPayment;
            this.allowPaymentWithoutPhoto = allowPaymentWithoutPhoto;
            this.userData = userData;
            this.discountInfo = discountInfo;
            this.discountSums = discountSums;
            this.discountMarketingCampaigns = discountMarketingCampaigns;
            this.maxPaymentSum = maxPaymentSum;
            this.hidePayBonusesConfirmationDialog = hidePayBonusesConfirmationDialog;
            this.isPaymentDisabled = isPaymentDisabled;
            this.paymentItems = paymentItems;
            this.rmsDiscountCodes = rmsDiscountCodes;
            this.orderSum = orderSum;
        }

        public static JalneLioCard CreateOfflineCard(string cardTrack, global::jalneLio.Service.Contracts.Front.Data.JalneLioExternalIdType cardExternalIdType)
        {
            // An offline card carries no balance or discount data, only the identity and the
            // offline flag.
            return new JalneLioCard(new JalneLioCardIdentity(cardTrack, cardExternalIdType), true);
        }

        public override string ToString()
        {
            // Uses the masked form for magnetic cards, so the raw track does not end up in logs or
            // UI text.
            return Identity.PrintableExternalId;
        }
    }
}
