/*
 * Holds a card number that is set directly and a phone number entered through a digit numpad. The
 * phone number itself is a derived, read-only value. The constructor picks the numpad's length
 * once, from the configured country phone code: ten digits when PhoneUtils treats the code as
 * Russian, otherwise the factory's default. A static dependency tracker recomputes PhoneNumber
 * whenever the numpad's StringValue changes, formatting it together with the country code.
 * Tracking starts only after the numpad is assigned, because the formula reads it.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    using System.Windows;

    using Brarovo.CashServer.Services;
    using Brarovo.Front.Common.Ui.DependencyTracking;
    using Brarovo.Front.Common.Ui.MvcFramework;
    using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces;
    using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput;
    using Brarovo.Framework.Common.ObjectPaths;
    using Brarovo.Front.Common.Utils;

    /// <summary>
    /// Mодель для демонстрации редактирования телефона и номера карты
    /// </summary>
    internal sealed class JalneLioCardAndPhoneSettingsModel
        : DisposableModelBase<JalneLioCardAndPhoneSettingsModel>
    {
        #region Static

        /// <summary>
        /// PhoneNumberNumpadState
        /// </summary>
        private static readonly DependencyPropertyKey PhoneNumberNumpadStatePropertyKey =
            RegisterReadOnly(o => o.PhoneNumberNumpadState);

        /// <summary>
        /// Public read-only face of the numpad property: outside code can read and bind to it, but
        /// only the private key, used by the private setter, can assign it.
        /// </summary>
        public static readonly DependencyProperty PhoneNumberNumpadStateProperty =
            PhoneNumberNumpadStatePropertyKey.DependencyProperty;
        
        /// <summary>
        /// CardNumber
        /// </summary>
        public static readonly DependencyProperty CardNumberProperty = Register(o => o.CardNumber);

        /// <summary>
        /// PhoneNumber
        /// </summary>
        private static readonly DependencyPropertyKey PhoneNumberPropertyKey =
            RegisterReadOnly(o => o.PhoneNumber);

        public static readonly DependencyProperty PhoneNumberProperty =
            PhoneNumberPropertyKey.DependencyProperty;

        /// <summary>
        /// Shared by every instance. The formula reads the country code from configuration on each
        /// recalculation, so a changed code is used the next time the numpad text changes, not
        /// applied to text already formatted.
        /// </summary>
        private static readonly DependenciesTracker<JalneLioCardAndPhoneSettingsModel> Tracker =
            new DependenciesTracker<JalneLioCardAndPhoneSettingsModel>()
                .AddDependency(PhoneNumberPropertyKey,
                    m => PhoneUtils.FormatPhoneNumberForIdentity(
                        ServiceFactory.Instance.Config.CafeSetup.Instance.CountryPhoneCode,
                        m.PhoneNumberNumpadState.StringValue),
                    ObjectPath.CreatePath(PhoneNumberNumpadStateProperty)
                        .Combine(ModelProperties.GetBaseValueInput().StringValue));
        
        #endregion

        #region Constructors and Destructors

        public JalneLioCardAndPhoneSettingsModel()
        {
            this.PhoneNumberNumpadState = this.AddDisposable(
                PhoneUtils.IsRussianCountryCode(Services.Config.CafeSetup.Instance.CountryPhoneCode)
                    ? ModelFactory.GetDigitStringValueInput(10)
                    : ModelFactory.GetDigitStringValueInput());
            // Has to come after the numpad assignment above, because the tracker's formula
            // dereferences PhoneNumberNumpadState, which is null until that line runs.
            this.StartTracking(Tracker);
        }
        #endregion

        #region Properties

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
        /// Has no numpad and no tracker dependency; its value is whatever is assigned, and nothing
        /// in this model checks or formats it.
        /// </summary>
        public string CardNumber
        {
            get
            {
                return (string)GetValue(CardNumberProperty);
            }
            set
            {
                SetValue(CardNumberProperty, value);
            }
        }
        
        /// <summary>
        /// No setter: the value is produced only by the tracker through PhoneNumberPropertyKey.
        /// </summary>
        public string PhoneNumber
        {
            get
            {
                return (string)GetValue(PhoneNumberProperty);
            }
        }

        #endregion
    }
}
