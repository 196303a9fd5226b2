/*
 * Keeps an activation code string in step with a digit-only numpad model capped at ten characters.
 * The constructor creates the numpad, passes it through AddDisposable and subscribes to its change
 * event. Each change copies the numpad's string into the ActivationCode dependency property, so
 * anything bound to it sees the typed code. Disposal removes that subscription before the base
 * class runs its own cleanup.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    using System;
    using System.Windows;

    using Brarovo.Front.Common.Ui.MvcFramework;
    using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput;

    /// <summary>
    /// Модель ввода кода активации.
    /// </summary>
    internal sealed class JalneLioActivationCodeModel : DisposableModelBase<JalneLioActivationCodeModel>
    {
        #region Constants and Fields

        /// <summary>
        /// Starts as an empty string, so ActivationCode reads as empty, not null, before the first
        /// numpad change.
        /// </summary>
        public static readonly DependencyProperty ActivationCodeProperty = Register<string>(o => o.ActivationCode, String.Empty);

        /// <summary>
        /// Максимальная длина кода активации.
        /// </summary>
        private const int CodeMaxLength = 10;

        /// <summary>
        /// Модель нампада для ввода кода активации.
        /// </summary>
        private readonly IDigitStringValueInputModel activationCodeNumpadState;

        #endregion

        #region Constructors and Destructors

        public JalneLioActivationCodeModel()
        {
            // The numpad is created once into a readonly field and never replaced, so the handler
            // subscribed below stays on the same instance until DisposeCore removes it.
            this.activationCodeNumpadState = AddDisposable(ModelFactory.GetDigitStringValueInput(CodeMaxLength));
            this.activationCodeNumpadState.ValueChanged += this.CodeValueChanged;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Модель нампада для ввода кода активации.
        /// </summary>
        public IDigitStringValueInputModel ActivationCodeNumpadState
        {
            get
            {
                return this.activationCodeNumpadState;
            }
        }

        /// <summary>
        /// Код активации.
        /// </summary>
        public string ActivationCode
        {
            get
            {
                return (string)GetValue(ActivationCodeProperty);
            }

            set
            {
                SetValue(ActivationCodeProperty, value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The copy runs one way only: assigning ActivationCode directly does not touch the numpad,
        /// so the next numpad change overwrites that value with the numpad's string.
        /// </summary>
        private void CodeValueChanged(object sender, EventArgs e)
        {
            this.ActivationCode = this.activationCodeNumpadState.StringValue;
        }

        /// <summary>
        /// Освобождение ресурсов.
        /// </summary>
        protected override void DisposeCore()
        {
            // The handler is removed before the base cleanup runs, so no change event reaches
            // CodeValueChanged once disposal has begun.
            this.activationCodeNumpadState.ValueChanged -= this.CodeValueChanged;
            base.DisposeCore();
        }

        #endregion
    }
}
