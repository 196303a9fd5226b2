/*
 * Lets the user choose how a client is looked up, by card number, barcode or phone number, each
 * typed on its own digit numpad, and decides when the OK button may be pressed. A static
 * dependency tracker derives three read-only values: IsOkButtonEnabled from the chosen search type
 * and all three numpad strings, a formatted Barcode and a formatted PhoneNumber. A change callback
 * mirrors the search type into a private field and writes it back to JalneLioFrontConfig, which
 * the constructor reads as the starting choice. Card is only read and written through its public
 * property; nothing here assigns it.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    using System;
    using System.Windows;

    using Brarovo.CashServer.Services;
    using Brarovo.Front.Common.Ui.DependencyTracking;
    using Brarovo.Front.Common.Ui.MvcFramework;
    using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces;
    using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput;
    using Brarovo.Framework;
    using Brarovo.Framework.Common.ObjectPaths;
    using Brarovo.CashServer.PaymentSystem.jalneLio.Utils;
    using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
    using Brarovo.Framework.Common.Barcodes;
    using Brarovo.Front.Common.Utils;

    /// <summary>
    /// Модель для выбора карты (или телефон) клиента
    /// </summary>
    public sealed class JalneLioCardViewModel
        : DisposableModelBase<JalneLioCardViewModel>
    {
        #region Static fields

        /// <summary>
        /// NumberMaxLength caps the card numpad at 16 digits. BarcodeMaxLength caps the barcode
        /// numpad at 13 digits, the length of an EAN-13 code, the longest form
        /// CalculateIsOkButtonEnabled validates.
        /// </summary>
        public const int NumberMaxLength  = 16;
        public const int BarcodeMaxLength = 13;

        /// <summary>
        /// CardNumberNumpadState
        /// </summary>
        private static readonly DependencyPropertyKey CardNumberNumpadStatePropertyKey =
            RegisterReadOnly(o => o.CardNumberNumpadState);
        
        public static readonly DependencyProperty CardNumberNumpadStateProperty =
            CardNumberNumpadStatePropertyKey.DependencyProperty;

        /// <summary>
        /// Barcode
        /// </summary>
        private static readonly DependencyPropertyKey BarcodePropertyKey =
            RegisterReadOnly(o => o.Barcode);

        public static readonly DependencyProperty BarcodeProperty =
            BarcodePropertyKey.DependencyProperty;

        /// <summary>
        /// BarcodeNumpadState
        /// </summary>
        private static readonly DependencyPropertyKey BarcodeNumpadStatePropertyKey =
            RegisterReadOnly(o => o.BarcodeNumpadState);

        public static readonly DependencyProperty BarcodeNumpadStateProperty =
            BarcodeNumpadStatePropertyKey.DependencyProperty;

        /// <summary>
        /// PhoneNumber
        /// </summary>
        private static readonly DependencyPropertyKey PhoneNumberPropertyKey =
            RegisterReadOnly(o => o.PhoneNumber);

        public static readonly DependencyProperty PhoneNumberProperty =
            PhoneNumberPropertyKey.DependencyProperty;

        /// <summary>
        /// PhoneNumberNumpadState
        /// </summary>
        private static readonly DependencyPropertyKey PhoneNumberNumpadStatePropertyKey =
            RegisterReadOnly(o => o.PhoneNumberNumpadState);

        public static readonly DependencyProperty PhoneNumberNumpadStateProperty =
            PhoneNumberNumpadStatePropertyKey.DependencyProperty;

        /// <summary>
        /// Способ поиска.
        /// </summary>
        public static readonly DependencyProperty UserSearchTypeProperty =
            Register(
                o => o.UserSearchType,
                UserSearchTypeChanged_UpdateCache);

        /// <summary>
        /// Карта лояльности клиента
        /// </summary>
        public static readonly DependencyProperty CardProperty = Register(o => o.Card);

        /// <summary>
        /// IsOkButtonEnabled
        /// </summary>
        private static readonly DependencyPropertyKey IsOkButtonEnabledPropertyKey =
            RegisterReadOnly(o => o.IsOkButtonEnabled);

        public static readonly DependencyProperty IsOkButtonEnabledProperty =
            IsOkButtonEnabledPropertyKey.DependencyProperty;

        /// <summary>
        /// IsOkButtonEnabled lists the search type and all three numpad strings as sources, not
        /// just the active one. Switching the search type, or typing into any numpad, therefore
        /// recomputes it. The Barcode and PhoneNumber formulas each watch only their own numpad's
        /// string.
        /// </summary>
        private static readonly DependenciesTracker<JalneLioCardViewModel> Tracker =
            new DependenciesTracker<JalneLioCardViewModel>()
                .AddDependency(IsOkButtonEnabledPropertyKey,
                    m => m.CalculateIsOkButtonEnabled(),
                    UserSearchTypeProperty,
                    ObjectPath.CreatePath(BarcodeNumpadStateProperty)
                        .Combine(ModelProperties.GetBaseValueInput().StringValue),
                    ObjectPath.CreatePath(CardNumberNumpadStateProperty)
                        .Combine(ModelProperties.GetBaseValueInput().StringValue),
                    ObjectPath.CreatePath(PhoneNumberNumpadStateProperty)
                        .Combine(ModelProperties.GetBaseValueInput().StringValue)
                )
                .AddDependency(PhoneNumberPropertyKey,
                    m => PhoneUtils.FormatPhoneNumberForIdentity(
                        ServiceFactory.Instance.Config.CafeSetup.Instance.CountryPhoneCode,
                        m.PhoneNumberNumpadState.StringValue),
                    ObjectPath.CreatePath(PhoneNumberNumpadStateProperty)
                        .Combine(ModelProperties.GetBaseValueInput().StringValue))
                .AddDependency(BarcodePropertyKey,
                    m => m.BarcodeNumpadState.StringValue.FormatBarcode(),
                    ObjectPath.CreatePath(BarcodeNumpadStateProperty)
                        .Combine(ModelProperties.GetBaseValueInput().StringValue));

        #endregion

        #region Fields

        /// <summary>
        /// The UserSearchType getter reads this field instead of GetValue. It therefore stays
        /// correct only because UserSearchTypeChanged_UpdateCache updates it on every change of the
        /// dependency property. Until then it holds the enum's default value.
        /// </summary>
        private UserSearchType _userSearchType_cached;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// All three numpads are assigned before StartTracking because every tracker formula reads
        /// them. Assigning UserSearchType runs the change callback, which writes the same value
        /// back to the config. If the configured value equals the field's initial default, the
        /// setter's early return skips both SetValue and the callback.
        /// </summary>
        public JalneLioCardViewModel()
        {
            this.CardNumberNumpadState = AddDisposable(
                ModelFactory.GetDigitStringValueInput(NumberMaxLength));
            this.BarcodeNumpadState = AddDisposable(
                ModelFactory.GetDigitStringValueInput(BarcodeMaxLength));
            // The country rule matches the settings model: ten digits when PhoneUtils treats the
            // configured code as Russian, otherwise the factory's default length.
            this.PhoneNumberNumpadState = this.AddDisposable(
                PhoneUtils.IsRussianCountryCode(Services.Config.CafeSetup.Instance.CountryPhoneCode)
                    ? ModelFactory.GetDigitStringValueInput(10)
                    : ModelFactory.GetDigitStringValueInput());
            this.UserSearchType = JalneLioFrontConfig.Instance.DefaultUserSearchType;
            this.StartTracking(Tracker);
        }

        #endregion

        #region Properties

        /// <summary>
        /// CardNumberNumpadState
        /// </summary>
        public IDigitStringValueInputModel CardNumberNumpadState
        {
            get
            {
                return (IDigitStringValueInputModel)GetValue(CardNumberNumpadStateProperty);
            }
            private set
            {
                SetValue(CardNumberNumpadStatePropertyKey, value);
            }
        }

        /// <summary>
        /// Barcode
        /// </summary>
        public string Barcode
        {
            get
            {
                return (string)GetValue(BarcodeProperty);
            }
            private set
            {
                SetValue(BarcodePropertyKey, value);
            }
        }

        /// <summary>
        /// BarcodeNumpadState
        /// </summary>
        public IDigitStringValueInputModel BarcodeNumpadState
        {
            get
            {
                return (IDigitStringValueInputModel)GetValue(BarcodeNumpadStateProperty);
            }
            private set
            {
                SetValue(BarcodeNumpadStatePropertyKey, value);
            }
        }

        /// <summary>
        /// PhoneNumber
        /// </summary>
        public string PhoneNumber
        {
            get
            {
                return (string)GetValue(PhoneNumberProperty);
            }
        }

        /// <summary>
        /// PhoneNumberNumpadState
        /// </summary>
        public IDigitStringValueInputModel PhoneNumberNumpadState
        {
            get
            {
                return (IDigitStringValueInputModel)GetValue(PhoneNumberNumpadStateProperty);
            }
            private set
            {
                SetValue(PhoneNumberNumpadStatePropertyKey, value);
            }
        }
        
        /// <summary>
        /// Способ поиска.
        /// </summary>
        public UserSearchType UserSearchType
        {
            get
            {
                return this._userSearchType_cached;
            }
            set
            {
                // Compares with the cached field rather than the stored property value. An
                // unchanged value therefore causes no SetValue and no config write from the
                // callback.
                if (value.Equals(_userSearchType_cached)) return;
                SetValue(UserSearchTypeProperty, value);
            }
        }

        /// <summary>
        /// Карта лояльности клиента
        /// </summary>
        public JalneLioCard Card
        {
            get
            {
                return (JalneLioCard)GetValue(CardProperty);
            }
            set
            {
                SetValue(CardProperty, value);
            }
        }

        /// <summary>
        /// IsOkButtonEnabled
        /// </summary>
        public bool IsOkButtonEnabled
        {
            get
            {
                return (bool)GetValue(IsOkButtonEnabledProperty);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// For Card and PhoneNumber, any non-empty input enables OK; only the barcode branch
        /// validates the digits. A search type outside the three handled values throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private bool CalculateIsOkButtonEnabled()
        {
            switch (UserSearchType)
            {
                case UserSearchType.Card:
                    return !String.IsNullOrEmpty(CardNumberNumpadState.StringValue);
                case UserSearchType.BarcodeNumpad:
                {
                    var barcodeNumpadStateStringValue = BarcodeNumpadState.StringValue;

                    // When no payment type is selected, GetDefaultJalneLioPaymentType is called
                    // and its return value is not kept here. The call runs before the braratro
                    // EAN-8 conversion below.
                    if (JalneLioParserContext.SelectedJalneLioPaymentType == null)
                        JalneLioCommon.GetDefaultJalneLioPaymentType();

                    // Input that converts to the braratro EAN-8 form is accepted at once, before
                    // the checksum tests.
                    var isValidEan8 = barcodeNumpadStateStringValue.TryConvertToBraratroEan8(out _);

                    if (isValidEan8)
                        return true;

                    // Empty text is rejected before either validator runs. Otherwise OK is enabled
                    // when the digits pass either the EAN-8 or the EAN-13 check.
                    return !String.IsNullOrEmpty(barcodeNumpadStateStringValue) && 
                           (BarcodeEan8.IsValid(barcodeNumpadStateStringValue)
                           || BarcodeEan13.IsValid(barcodeNumpadStateStringValue));
                }
                case UserSearchType.PhoneNumber:
                    // Any non-empty phone input enables OK; only the numpad's length limit bounds
                    // how many digits can be typed.
                    return !String.IsNullOrEmpty(PhoneNumberNumpadState.StringValue);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Storing the choice in JalneLioFrontConfig.Instance makes it the value the next
        /// JalneLioCardViewModel constructor starts with.
        /// </summary>
        private void OnUserSearchTypeChanged()
        {
            JalneLioFrontConfig.Instance.DefaultUserSearchType = UserSearchType;
        }
        
        #endregion
        
        /// <summary>
        /// Registered as the change callback of UserSearchTypeProperty. It must update the cache
        /// before calling OnUserSearchTypeChanged, because that method reads UserSearchType, whose
        /// getter returns the cache.
        /// </summary>
        private static void UserSearchTypeChanged_UpdateCache(
			JalneLioCardViewModel self, 
            DpChangedEventArgs<UserSearchType> e)
        {
            self._userSearchType_cached = e.NewValue;
            self.OnUserSearchTypeChanged();
        }
    }
}
