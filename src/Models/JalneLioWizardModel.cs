/*
 * Holds the state of a wizard that pays part of a delivery order from a jalneLio card: the card
 * lookup input, client details, free products, marketing discounts and the sum to charge. The
 * constructor captures the order, payment type and customer data, prefills the card numpad, and
 * starts a shared dependency tracker. The tracker recomputes TotalDiscount, then
 * OrderSumAfterDiscount, then OrderCompatibleSumAfterDiscounts when discounts, the
 * post-free-product sum or the payment type change. UpdateMaxPaymentSum reads Card and Balance, so
 * it follows InitCard, and SetInitialSum reads MaxPaymentSum, so it follows UpdateMaxPaymentSum.
 * CalculateWizardResult throws until Complete has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using jalneLio.Service.Contracts.Front.Data;
using log4net;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
using Brarovo.CashServer.PaymentSystem.jalneLio.Utils;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Data.PriceList;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Framework;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.ObjectPaths;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput;
using Brarovo.Front.Common.Ui.DependencyTracking;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    using UserSearchType = Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface.UserSearchType;

    public sealed class JalneLioWizardModel : DisposableModelBase<JalneLioWizardModel>, IJalneLioWizardModel, IDisposable
    {
        #region Static Initialization
        /// <summary>
        /// Builds the one tracker that all instances share. Each AddDependency names the read-only
        /// key to write, the calculation to run and the properties whose change triggers it, so a
        /// campaign update cascades from DiscountMarketingCampaigns to TotalDiscount, then
        /// OrderSumAfterDiscount, then OrderCompatibleSumAfterDiscounts.
        /// </summary>
        static JalneLioWizardModel()
        {
            Tracker = new DependenciesTracker<JalneLioWizardModel>()
                .AddDependency<decimal>(TotalDiscountPropertyKey, o => o.CalculateTotalDiscount(), DiscountMarketingCampaignsProperty)
                .AddDependency<decimal>(OrderSumAfterDiscountPropertyKey, o => o.CalculateOrderSumAfterDiscount(), OrderSumAfterFreeProductsAddedProperty, TotalDiscountProperty)
                .AddDependency<decimal>(OrderCompatibleSumAfterDiscountsPropertyKey, o => o.CalculateOrderCompatibleSumAfterDiscounts(), OrderSumAfterDiscountProperty, JalneLioPaymentTypeProperty);
        }
        #endregion

        #region fields
        /// <summary>
        /// Backing store for FreeProducts. Only SetFreeProducts changes its contents, while outside
        /// code sees it through the read-only wrapper.
        /// </summary>
        private readonly ObservableCollection<IJalneLioFreeProductModel> freeProductsInternal;

        public IList<IJalneLioFreeProductModel> FreeProducts { get; }

        /// <summary>
        /// Сумма оплаты, переданная при создании; используется в <see cref="SetInitialSum"/>, если платёж не новый.
        /// </summary>
        readonly decimal paymentSum;
        #endregion

        /// <summary>
        /// Static and built once in the static constructor; each instance starts it as the last
        /// step of its own constructor.
        /// </summary>
        private static readonly DependenciesTracker<JalneLioWizardModel> Tracker;

        public JalneLioCardIdentity Identity { get; }

        public bool Interactive { get; }

        public IDeliveryOrderBuilder Order { get; }

        public bool IsNewPayment { get; }

        #region Caching
        /// <summary>
        /// Mirror of UserSearchTypeProperty, written only by the change callback; the
        /// UserSearchType getter reads this field instead of the dependency property.
        /// </summary>
        private UserSearchType _userSearchType_cached;
        #endregion

        #region Registered Properties
        /// <summary>
        /// Properties registered with a private DependencyPropertyKey can be written only inside
        /// this class, yet stay bindable through the public DependencyProperty.
        /// </summary>
        public static readonly DependencyProperty IsBackEnabledProperty = Register<bool>(o => o.IsBackEnabled);
        public static readonly DependencyProperty CurrentStepProperty = Register<JalneLioWizardStep>(o => o.CurrentStep);
        public static readonly DependencyProperty CanGoFinishProperty = Register<bool>(o => o.CanGoFinish);
        private static readonly DependencyPropertyKey CompletedPropertyKey = RegisterReadOnly<bool>(o => o.Completed);
        public static readonly DependencyProperty CompletedProperty = CompletedPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey JalneLioPaymentTypePropertyKey = RegisterReadOnly<NonCashPaymentType>(o => o.JalneLioPaymentType);
        public static readonly DependencyProperty JalneLioPaymentTypeProperty = JalneLioPaymentTypePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey CardNumberNumpadStatePropertyKey = RegisterReadOnly<IDigitStringValueInputModel>(o => o.CardNumberNumpadState);
        public static readonly DependencyProperty CardNumberNumpadStateProperty = CardNumberNumpadStatePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey BarcodeNumpadStatePropertyKey = RegisterReadOnly<IDigitStringValueInputModel>(o => o.BarcodeNumpadState);
        public static readonly DependencyProperty BarcodeNumpadStateProperty = BarcodeNumpadStatePropertyKey.DependencyProperty;
        /// <summary>
        /// Registered with a change callback that refreshes the cache field and stores the choice
        /// in the front config.
        /// </summary>
        public static readonly DependencyProperty UserSearchTypeProperty = Register<UserSearchType>(o => o.UserSearchType, UserSearchTypeChanged_UpdateCache);
        private static readonly DependencyPropertyKey AuthorizationTypePropertyKey = RegisterReadOnly<JalneLioExternalIdType>(o => o.AuthorizationType);
        public static readonly DependencyProperty AuthorizationTypeProperty = AuthorizationTypePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey AuthorizationCodePropertyKey = RegisterReadOnly<string>(o => o.AuthorizationCode);
        public static readonly DependencyProperty AuthorizationCodeProperty = AuthorizationCodePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey CardPropertyKey = RegisterReadOnly<JalneLioCard>(o => o.Card);
        public static readonly DependencyProperty CardProperty = CardPropertyKey.DependencyProperty;
        /// <summary>
        /// Defaults to true; the constructor sets it to false when a card is passed in.
        /// </summary>
        public static readonly DependencyProperty FromUserInputProperty = Register<bool>(o => o.FromUserInput, true);
        private static readonly DependencyPropertyKey BalancePropertyKey = RegisterReadOnly<decimal>(o => o.Balance);
        public static readonly DependencyProperty BalanceProperty = BalancePropertyKey.DependencyProperty;
        public static readonly DependencyProperty PhotoProperty = Register<BitmapImage>(o => o.Photo);
        private static readonly DependencyPropertyKey PhotoErrorMessagePropertyKey = RegisterReadOnly<string>(o => o.PhotoErrorMessage);
        public static readonly DependencyProperty PhotoErrorMessageProperty = PhotoErrorMessagePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey ClientFullNamePropertyKey = RegisterReadOnly<string>(o => o.ClientFullName);
        public static readonly DependencyProperty ClientFullNameProperty = ClientFullNamePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey PhonePropertyKey = RegisterReadOnly<string>(o => o.Phone);
        public static readonly DependencyProperty PhoneProperty = PhonePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey ClientNamePropertyKey = RegisterReadOnly<string>(o => o.ClientName);
        public static readonly DependencyProperty ClientNameProperty = ClientNamePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey ClientSurnamePropertyKey = RegisterReadOnly<string>(o => o.ClientSurname);
        public static readonly DependencyProperty ClientSurnameProperty = ClientSurnamePropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey ClientEmailPropertyKey = RegisterReadOnly<string>(o => o.ClientEmail);
        public static readonly DependencyProperty ClientEmailProperty = ClientEmailPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey ClientCommentPropertyKey = RegisterReadOnly<string>(o => o.ClientComment);
        public static readonly DependencyProperty ClientCommentProperty = ClientCommentPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey FreeProductsAddedPropertyKey = RegisterReadOnly<IList<IProductOrderItemBuilder>>(o => o.FreeProductsAdded);
        public static readonly DependencyProperty FreeProductsAddedProperty = FreeProductsAddedPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey DiscountMarketingCampaignsPropertyKey = RegisterReadOnly<IList<DiscountMarketingCampaign>>(o => o.DiscountMarketingCampaigns);
        public static readonly DependencyProperty DiscountMarketingCampaignsProperty = DiscountMarketingCampaignsPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey OrderSumPropertyKey = RegisterReadOnly<decimal>(o => o.OrderSum);
        public static readonly DependencyProperty OrderSumProperty = OrderSumPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey OrderSumAfterFreeProductsAddedPropertyKey = RegisterReadOnly<decimal>(o => o.OrderSumAfterFreeProductsAdded);
        public static readonly DependencyProperty OrderSumAfterFreeProductsAddedProperty = OrderSumAfterFreeProductsAddedPropertyKey.DependencyProperty;
        /// <summary>
        /// OrderCompatibleSumAfterDiscounts, TotalDiscount and OrderSumAfterDiscount have no setter
        /// in the class; only the tracker writes them, through these keys.
        /// </summary>
        private static readonly DependencyPropertyKey OrderCompatibleSumAfterDiscountsPropertyKey = RegisterReadOnly<decimal>(o => o.OrderCompatibleSumAfterDiscounts);
        public static readonly DependencyProperty OrderCompatibleSumAfterDiscountsProperty = OrderCompatibleSumAfterDiscountsPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey TotalDiscountPropertyKey = RegisterReadOnly<decimal>(o => o.TotalDiscount);
        public static readonly DependencyProperty TotalDiscountProperty = TotalDiscountPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey OrderSumAfterDiscountPropertyKey = RegisterReadOnly<decimal>(o => o.OrderSumAfterDiscount);
        public static readonly DependencyProperty OrderSumAfterDiscountProperty = OrderSumAfterDiscountPropertyKey.DependencyProperty;
        /// <summary>
        /// Written only by UpdateMaxPaymentSum.
        /// </summary>
        private static readonly DependencyPropertyKey MaxPaymentSumPropertyKey = RegisterReadOnly<decimal>(o => o.MaxPaymentSum);
        public static readonly DependencyProperty MaxPaymentSumProperty = MaxPaymentSumPropertyKey.DependencyProperty;
        private static readonly DependencyPropertyKey SumNumpadStatePropertyKey = RegisterReadOnly<IMoneyValueInputModel>(o => o.SumNumpadState);
        public static readonly DependencyProperty SumNumpadStateProperty = SumNumpadStatePropertyKey.DependencyProperty;
        #endregion

        #region Constructor
        /// <summary>
        /// order and jalneLioPaymentType must be non-null, while customer, card and identity may be
        /// null. OrderSum is taken once here from the order and the class does not refresh it
        /// later.
        /// </summary>
        public JalneLioWizardModel(IDeliveryOrderBuilder order, ICustomer customer, NonCashPaymentType jalneLioPaymentType, bool isNewPayment, decimal paymentSum, JalneLioCard card, JalneLioCardIdentity identity, bool interactive = true)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }
            if (jalneLioPaymentType == null)
            {
                throw new ArgumentNullException(nameof(jalneLioPaymentType));
            }

            Order = order;
            JalneLioPaymentType = jalneLioPaymentType;
            IsNewPayment = isNewPayment;
            this.paymentSum = paymentSum;
            Interactive = interactive;
            Identity = identity;

            // Значение должно быть в известных пределах
            var userSearchType = JalneLioFrontConfig.Instance.DefaultUserSearchType;
            // A configured value other than Card or BarcodeNumpad falls back to Card. Setting the
            // property also fires its callback, which writes the result back to the config.
            UserSearchType = userSearchType.In(Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface.UserSearchType.Card, Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface.UserSearchType.BarcodeNumpad)
                ? userSearchType
                : Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface.UserSearchType.Card;

            // Both lists start empty, so TotalDiscount sums to zero and the free-product loops
            // have nothing to visit until data is loaded.
            FreeProductsAdded = new List<IProductOrderItemBuilder>();
            DiscountMarketingCampaigns = new List<DiscountMarketingCampaign>();
            OrderSum = Services.Orders.GetResultSum(order);
            CardNumberNumpadState = AddDisposable(ModelFactory.GetDigitStringValueInput(JalneLioCardViewModel.NumberMaxLength));
            BarcodeNumpadState = AddDisposable(ModelFactory.GetDigitStringValueInput(JalneLioCardViewModel.BarcodeMaxLength));
            // UpdateMaxPaymentSum later overwrites the MaxValue of this input with the computed
            // limit.
            SumNumpadState = AddDisposable(ModelFactory.GetMoneyValueInput(9999999999999999999m, decimal.Zero, decimal.Zero, false));

            // With a customer, the phone comes from the customer's main phone and is null if there
            // is none; without a customer, the delivery phone is used.
            Phone = customer != null ? customer.GetMainPhone()?.Number : order.Delivery.Phone;
            ClientName = customer?.Name ?? order.Delivery.Phone;
            // Surname, email and comment stay null when no customer is given or the customer lacks
            // the value.
            ClientSurname = customer?.Surname;
            var email = customer?.GetMainEmail();
            ClientEmail = email?.Value;
            ClientComment = customer?.Comment;

            // FreeProducts wraps this same collection, so later changes to it show through the
            // read-only view.
            freeProductsInternal = new ObservableCollection<IJalneLioFreeProductModel>();
            FreeProducts = new ReadOnlyObservableCollection<IJalneLioFreeProductModel>(freeProductsInternal);

            // Обработка фиксированного номера карты
            if (card != null)
            {
                // A card passed in is only stored. ClientFullName, Balance and the authorization
                // fields are not filled here; InitCard fills them.
                Card = card;
                FromUserInput = false;
            }
            else if (customer != null)
            {
                // && binds tighter than ||. The numpad is prefilled when the customer has no card
                // number, or when the number is not a known discount card and is digits only
                // within the numpad length. A number that the discount service recognises is left
                // out of the numpad.
                if (customer.CardNumber.IsNullOrEmpty() || Services.Discounts.GetCardInfo(customer.CardNumber) == null && IsCardNumberMatchForNumpad(customer.CardNumber))
                {
                    CardNumberNumpadState.SetValue(customer.CardNumber);
                }
            }

            // Чтобы в момент записи, обновилась сумма после применения скидок
            StartTracking(Tracker);
        }
        #endregion

        /// <summary>
        /// Null or empty counts as a match. Otherwise the number must fit
        /// CardNumberNumpadState.MaxLength and every char must pass char.IsDigit, which also
        /// accepts non-ASCII Unicode decimal digits. For example, "0012345" passes if the limit is
        /// at least 7, and "12-34" fails.
        /// </summary>
        private bool IsCardNumberMatchForNumpad(string cardNumber)
        {
            if (cardNumber.IsNullOrEmpty())
            {
                return true;
            }
            if (cardNumber.Length > CardNumberNumpadState.MaxLength)
            {
                return false;
            }
            for (var i = 0; i < cardNumber.Length; ++i)
            {
                if (!char.IsDigit(cardNumber[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One-way switch: a second call throws, and nothing in the class sets Completed back to
        /// false.
        /// </summary>
        public void Complete()
        {
            if (Completed)
            {
                throw new InvalidOperationException("Wizard is already completed.");
            }
            Completed = true;
        }

        /// <summary>
        /// Throws InvalidOperationException until Complete has run. DiscountSums is passed on as it
        /// is, so it is null unless a caller set it. The sum is the numpad's current DecimalValue.
        /// </summary>
        public JalneLioWizardResult CalculateWizardResult()
        {
            if (!Completed)
            {
                throw new InvalidOperationException();
            }
            // Only the free products chosen to be added to the order are passed on in the result.
            var freeProducts = new List<IJalneLioFreeProductModel>(FreeProducts.Where(p => p.Added));
            return new JalneLioWizardResult(Card, freeProducts, DiscountSums, SumNumpadState.DecimalValue);
        }

        /// <summary>
        /// Состояние заказа для отправки в jalnelio
        /// </summary>
        public JalneLioOrderInfo GetOrderInfo()
        {
            // Delegates to an extension on the order builder, using the payment type fixed at
            // construction.
            return Order.CreateJalneLioOrderInfo(JalneLioPaymentType);
        }

        #region Заказ
        /// <summary>
        /// Adds up the TotalDiscount of every campaign, and an empty list gives 0. The tracker runs
        /// this when DiscountMarketingCampaigns changes.
        /// </summary>
        private decimal CalculateTotalDiscount()
        {
            return DiscountMarketingCampaigns.Sum(d => d.TotalDiscount);
        }

        /// <summary>
        /// Clamped at zero: a sum of 500 with a discount of 650 gives 0, not -150.
        /// </summary>
        private decimal CalculateOrderSumAfterDiscount()
        {
            return Math.Max(OrderSumAfterFreeProductsAdded - TotalDiscount, 0);
        }

        /// <summary>
        /// Gets the applied discounts and price infos of the order from the discount and price list
        /// services. It then asks the payment service for the part of the order payable by this
        /// payment type and subtracts the campaign discount. For example, 800 compatible minus a
        /// 100 discount gives 700, and a negative result becomes 0. OrderSumAfterDiscount is not
        /// read here, although the tracker reruns this when it changes.
        /// </summary>
        private decimal CalculateOrderCompatibleSumAfterDiscounts()
        {
            var appliedDiscountItems = Services.Discounts.ApplyOrGetFixedDiscounts(Order).ToArray();
            var priceInfos = Services.PriceList.CalculateOrGetFixedPriceInfos(Order);
            var sumCompatibleWithPayment = Services.Payment.GetItemsSumCompatibleWithPayment(JalneLioPaymentType, appliedDiscountItems, Order, priceInfos);
            return Math.Max(sumCompatibleWithPayment - TotalDiscount, 0);
        }
        #endregion

        #region Event Registration
        /// <summary>
        /// Static callback for UserSearchTypeProperty and the only place the cache field is
        /// written.
        /// </summary>
        static void UserSearchTypeChanged_UpdateCache(JalneLioWizardModel self, DpChangedEventArgs<UserSearchType> e)
        {
            self._userSearchType_cached = e.NewValue;
            self.OnUserSearchTypeChanged();
        }

        /// <summary>
        /// Stores the current choice as the default in the shared front config, which the
        /// constructor reads as its starting value.
        /// </summary>
        private void OnUserSearchTypeChanged()
        {
            JalneLioFrontConfig.Instance.DefaultUserSearchType = UserSearchType;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the wizard to manual entry: no card, FromUserInput true, zero balance, an empty
        /// authorization of the Manual type, and no photo. The error message becomes an empty
        /// string, whereas SetPhoto uses null.
        /// </summary>
        public void ClearCard()
        {
            Card = null;
            FromUserInput = true;
            ClientFullName = string.Empty;
            Balance = decimal.Zero;
            SetAuthorization(string.Empty, JalneLioExternalIdType.Manual);
            Photo = null;
            PhotoErrorMessage = string.Empty;
        }

        /// <summary>
        /// card.UserData and card.Identity are dereferenced, so both must be present. The photo is
        /// not touched here; SetPhoto or SetPhotoError sets it separately.
        /// </summary>
        public void InitCard(JalneLioCard card, bool fromUserInput)
        {
            if (card == null)
            {
                throw new ArgumentNullException(nameof(card));
            }
            Card = card;
            FromUserInput = fromUserInput;
            ClientFullName = card.UserData.FullName;
            Balance = card.UserData.Balance;
            SetAuthorization(card.Identity.ExternalId, card.Identity.ExternalIdType);
        }

        /// <summary>
        /// Keeps the type and code updated together; both ClearCard and InitCard go through here.
        /// </summary>
        private void SetAuthorization(string externalId, JalneLioExternalIdType jalneLioExternalIdType)
        {
            AuthorizationType = jalneLioExternalIdType;
            AuthorizationCode = externalId;
        }

        /// <summary>
        /// Возвращает номер карты или штрихкод, в зависимости от способа идентификации пользователя (картой, штрихкодом).
        /// </summary>
        public string GetCardNumberOrBarcode()
        {
            // Card mode returns the raw numpad digits. Barcode mode falls back to the raw input
            // when the conversion fails. Any other enum value throws InvalidEnumArgumentException.
            switch (UserSearchType)
            {
                case UserSearchType.Card:
                    return CardNumberNumpadState.StringValue;
                case UserSearchType.BarcodeNumpad:
                    // Конвертируем обычный EAN-8 в наш braratro EAN-8
                    if (Ean8Utils.TryConvertToBraratroEan8(BarcodeNumpadState.StringValue, out var braratroEan8))
                    {
                        return braratroEan8;
                    }
                    return BarcodeNumpadState.StringValue;
                default:
                    throw new InvalidEnumArgumentException(nameof(UserSearchType), (int)UserSearchType, typeof(UserSearchType));
            }
        }

        /// <summary>
        /// Добавляет фото пользователя jalneLio
        /// </summary>
        public void SetPhoto(JalneLioUserPhoto jalneLioUserPhoto)
        {
            // A valid photo also clears any earlier error message, so only one of Photo and
            // PhotoErrorMessage is filled at a time.
            if (jalneLioUserPhoto == null)
            {
                throw new ArgumentNullException(nameof(jalneLioUserPhoto));
            }
            Photo = jalneLioUserPhoto.ToBitmapImage();
            PhotoErrorMessage = null;
        }

        /// <summary>
        /// Добавляет ошибку полученения фотографии пользователя jalneLio
        /// </summary>
        public void SetPhotoError(string photoErrorMessage)
        {
            // Mirror of SetPhoto: the error replaces the photo.
            if (photoErrorMessage == null)
            {
                throw new ArgumentNullException(nameof(photoErrorMessage));
            }
            Photo = null;
            PhotoErrorMessage = photoErrorMessage;
        }

        /// <summary>
        /// Добавляет лимитированные продукты в модель
        /// </summary>
        public void SetFreeProducts(IEnumerable<JalneLioFreeProductModel> products)
        {
            if (products == null)
            {
                throw new ArgumentNullException(nameof(products));
            }
            freeProductsInternal.Set(products);

            // Если товар был добавлен в заказ, то обновляем информацию об этом
            FreeProductsAdded.ForEach(freeProduct =>
            {
                // Each builder in FreeProductsAdded flags the first model with the same dish that
                // is not yet Added. The !p.Added filter makes two builders for dish X mark two
                // different X models. For example, models [X, X, Y] end up as added, added, not
                // added.
                var product = FreeProducts.FirstOrDefault(p => p.Product == freeProduct.Dish && !p.Added);
                if (product != null)
                {
                    product.Added = true;
                }
            });
        }

        /// <summary>
        /// Re-reads the order total after free products were put into the order. The new value
        /// makes the tracker recompute OrderSumAfterDiscount and OrderCompatibleSumAfterDiscounts.
        /// </summary>
        public void UpdateSumAfterFreeProductsAdded()
        {
            OrderSumAfterFreeProductsAdded = Services.Orders.GetResultSum(Order);
        }

        /// <summary>
        /// Вызывается для исключения из заказа лимитированных продуктов, добавленных для расчета скидки.
        /// </summary>
        public void ExcludeFreeProductsAdded()
        {
            // Removes each builder from the order through the orders service; the
            // FreeProductsAdded list itself keeps its items.
            FreeProductsAdded.ForEach(p => Services.Orders.RemoveItem(Order, p, false));
        }

        /// <summary>
        /// Copies the input into a new list. The new instance changes the registered value, which
        /// the tracker watches to recompute TotalDiscount.
        /// </summary>
        public void SetDiscountMarketingCampaigns(IEnumerable<DiscountMarketingCampaign> discountMarketingCampaigns)
        {
            if (discountMarketingCampaigns == null)
            {
                throw new ArgumentNullException(nameof(discountMarketingCampaigns));
            }
            DiscountMarketingCampaigns = new List<DiscountMarketingCampaign>(discountMarketingCampaigns);
        }

        /// <summary>
        /// A plain property that is neither registered nor tracked; CalculateWizardResult passes it
        /// on as it is.
        /// </summary>
        public Dictionary<Guid, DiscountSumAndAmount> DiscountSums { get; set; }

        /// <summary>
        /// Card must be set, since its MaxPaymentPercent and MaxPaymentSum are read. The limit is
        /// the smallest of the balance, the compatible sum times the card percent, and the card cap
        /// if present. For example, balance 300, compatible sum 1000 and percent 0.5 give 300, and
        /// a cap of 200 lowers that to 200 before NormalizeSumForJalneLio runs. The numpad's
        /// MaxValue is then set to the result. The tracker never calls this, so it must be run
        /// again after discounts or the card change.
        /// </summary>
        public void UpdateMaxPaymentSum()
        {
            var maxPaymentSum = Math.Min(Balance, OrderCompatibleSumAfterDiscounts * Card.MaxPaymentPercent);
            if (Card.MaxPaymentSum != null)
            {
                maxPaymentSum = Math.Min(maxPaymentSum, Card.MaxPaymentSum.Value);
            }
            MaxPaymentSum = maxPaymentSum.NormalizeSumForJalneLio();
            SumNumpadState.MaxValue = MaxPaymentSum;
        }

        /// <summary>
        /// A new payment starts at the full limit. An existing one keeps its earlier sum unless
        /// that exceeds the limit; for example, 400 with a limit of 250 gives 250.
        /// </summary>
        public void SetInitialSum()
        {
            if (IsNewPayment)
            {
                SetExactSum();
            }
            else
            {
                SumNumpadState.SetValue(Math.Min(paymentSum, MaxPaymentSum));
            }
        }

        /// <summary>
        /// Fills the sum numpad with the whole allowed amount, so MaxPaymentSum should already be
        /// computed.
        /// </summary>
        public void SetExactSum()
        {
            SumNumpadState.SetValue(MaxPaymentSum);
        }
        #endregion

        #region Registered Properties Accessors
        public bool IsBackEnabled
        {
            get { return (bool)GetValue(IsBackEnabledProperty); }
            set { SetValue(IsBackEnabledProperty, value); }
        }

        public JalneLioWizardStep CurrentStep
        {
            get { return (JalneLioWizardStep)GetValue(CurrentStepProperty); }
            set { SetValue(CurrentStepProperty, value); }
        }

        public bool CanGoFinish
        {
            get { return (bool)GetValue(CanGoFinishProperty); }
            set { SetValue(CanGoFinishProperty, value); }
        }

        /// <summary>
        /// Private setter, written only by Complete.
        /// </summary>
        public bool Completed
        {
            get { return (bool)GetValue(CompletedProperty); }
            private set { SetValue(CompletedPropertyKey, value); }
        }

        /// <summary>
        /// Set only in the constructor; a change to it would make the tracker recompute
        /// OrderCompatibleSumAfterDiscounts.
        /// </summary>
        public NonCashPaymentType JalneLioPaymentType
        {
            get { return (NonCashPaymentType)GetValue(JalneLioPaymentTypeProperty); }
            private set { SetValue(JalneLioPaymentTypePropertyKey, value); }
        }

        /// <summary>
        /// Состояние нампада
        /// </summary>
        public IDigitStringValueInputModel CardNumberNumpadState
        {
            get { return (IDigitStringValueInputModel)GetValue(CardNumberNumpadStateProperty); }
            private set { SetValue(CardNumberNumpadStatePropertyKey, value); }
        }

        /// <summary>
        /// Состояние нампада
        /// </summary>
        public IDigitStringValueInputModel BarcodeNumpadState
        {
            get { return (IDigitStringValueInputModel)GetValue(BarcodeNumpadStateProperty); }
            private set { SetValue(BarcodeNumpadStatePropertyKey, value); }
        }

        /// <summary>
        /// The getter returns the cache rather than calling GetValue. The setter skips SetValue
        /// when the value equals the cache; otherwise the callback updates the cache and the
        /// config.
        /// </summary>
        public UserSearchType UserSearchType
        {
            get { return _userSearchType_cached; }
            set
            {
                if (Equals(value, _userSearchType_cached))
                {
                    return;
                }
                SetValue(UserSearchTypeProperty, value);
            }
        }

        public JalneLioExternalIdType AuthorizationType
        {
            get { return (JalneLioExternalIdType)GetValue(AuthorizationTypeProperty); }
            private set { SetValue(AuthorizationTypePropertyKey, value); }
        }

        public string AuthorizationCode
        {
            get { return (string)GetValue(AuthorizationCodeProperty); }
            private set { SetValue(AuthorizationCodePropertyKey, value); }
        }

        /// <summary>
        /// Written by the constructor, InitCard and ClearCard; UpdateMaxPaymentSum needs it to be
        /// non-null.
        /// </summary>
        public JalneLioCard Card
        {
            get { return (JalneLioCard)GetValue(CardProperty); }
            private set { SetValue(CardPropertyKey, value); }
        }

        /// <summary>
        /// Public setter, unlike most properties here; InitCard and ClearCard also set it.
        /// </summary>
        public bool FromUserInput
        {
            get { return (bool)GetValue(FromUserInputProperty); }
            set { SetValue(FromUserInputProperty, value); }
        }

        /// <summary>
        /// Баланс карты
        /// </summary>
        public decimal Balance
        {
            get { return (decimal)GetValue(BalanceProperty); }
            private set { SetValue(BalancePropertyKey, value); }
        }

        /// <summary>
        /// Фото пользователя jalneLio
        /// </summary>
        public BitmapImage Photo
        {
            // Public setter, so Photo can change without going through SetPhoto, which also clears
            // the error message.
            get { return (BitmapImage)GetValue(PhotoProperty); }
            set => SetValue(PhotoProperty, value);
        }

        /// <summary>
        /// Сообщение о любой ошибке получения фотографии пользователя jalneLio
        /// </summary>
        public string PhotoErrorMessage
        {
            get { return (string)GetValue(PhotoErrorMessageProperty); }
            private set { SetValue(PhotoErrorMessagePropertyKey, value); }
        }

        /// <summary>
        /// ФИО клиента
        /// </summary>
        public string ClientFullName
        {
            get { return (string)GetValue(ClientFullNameProperty); }
            private set { SetValue(ClientFullNamePropertyKey, value); }
        }

        /// <summary>
        /// Телефон клиента
        /// </summary>
        public string Phone
        {
            get { return (string)GetValue(PhoneProperty); }
            private set { SetValue(PhonePropertyKey, value); }
        }

        /// <summary>
        /// Имя клиента
        /// </summary>
        public string ClientName
        {
            get { return (string)GetValue(ClientNameProperty); }
            private set { SetValue(ClientNamePropertyKey, value); }
        }

        /// <summary>
        /// Фамилия клиента
        /// </summary>
        public string ClientSurname
        {
            get { return (string)GetValue(ClientSurnameProperty); }
            private set { SetValue(ClientSurnamePropertyKey, value); }
        }

        /// <summary>
        /// Электронный адрес клиента
        /// </summary>
        public string ClientEmail
        {
            get { return (string)GetValue(ClientEmailProperty); }
            private set { SetValue(ClientEmailPropertyKey, value); }
        }

        /// <summary>
        /// Комментарий по клиенту
        /// </summary>
        public string ClientComment
        {
            get { return (string)GetValue(ClientCommentProperty); }
            private set { SetValue(ClientCommentPropertyKey, value); }
        }

        /// <summary>
        /// Коллекция лимитированных продуктов, добавленных для расчета скидки
        /// </summary>
        public IList<IProductOrderItemBuilder> FreeProductsAdded
        {
            // Starts as an empty list with no public setter. The class itself never adds items;
            // SetFreeProducts and ExcludeFreeProductsAdded only read it.
            get { return (IList<IProductOrderItemBuilder>)GetValue(FreeProductsAddedProperty); }
            private set { SetValue(FreeProductsAddedPropertyKey, value); }
        }

        public IList<DiscountMarketingCampaign> DiscountMarketingCampaigns
        {
            get { return (IList<DiscountMarketingCampaign>)GetValue(DiscountMarketingCampaignsProperty); }
            private set { SetValue(DiscountMarketingCampaignsPropertyKey, value); }
        }

        /// <summary>
        /// UpdateSumAfterFreeProductsAdded writes the separate OrderSumAfterFreeProductsAdded,
        /// leaving this untouched.
        /// </summary>
        public decimal OrderSum
        {
            get { return (decimal)GetValue(OrderSumProperty); }
            private set { SetValue(OrderSumPropertyKey, value); }
        }

        /// <summary>
        /// Written only by UpdateSumAfterFreeProductsAdded, and OrderSumAfterDiscount is computed
        /// from it.
        /// </summary>
        public decimal OrderSumAfterFreeProductsAdded
        {
            get { return (decimal)GetValue(OrderSumAfterFreeProductsAddedProperty); }
            private set { SetValue(OrderSumAfterFreeProductsAddedPropertyKey, value); }
        }

        /// <summary>
        /// Сумма заказа, совместимая с типом оплаты, за вычетом скидок
        /// </summary>
        public decimal OrderCompatibleSumAfterDiscounts
        {
            get { return (decimal)GetValue(OrderCompatibleSumAfterDiscountsProperty); }
        }

        public decimal TotalDiscount
        {
            get { return (decimal)GetValue(TotalDiscountProperty); }
        }

        public decimal OrderSumAfterDiscount
        {
            get { return (decimal)GetValue(OrderSumAfterDiscountProperty); }
        }

        /// <summary>
        /// Максимальная сумма оплаты, допустимая к снятию с карты.
        /// </summary>
        public decimal MaxPaymentSum
        {
            get { return (decimal)GetValue(MaxPaymentSumProperty); }
            private set { SetValue(MaxPaymentSumPropertyKey, value); }
        }

        /// <summary>
        /// Состояние нампада для ввода суммы.
        /// </summary>
        public IMoneyValueInputModel SumNumpadState
        {
            get { return (IMoneyValueInputModel)GetValue(SumNumpadStateProperty); }
            private set { SetValue(SumNumpadStatePropertyKey, value); }
        }
        #endregion
    }
}
