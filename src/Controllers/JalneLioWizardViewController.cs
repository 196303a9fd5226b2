using System;
using System.Windows;
using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Controllers
{
    /// <summary>
    ///     Контроллер для представления окна управления акциями и картами jalneLio
    /// </summary>
    internal class JalneLioWizardViewController : PopupController
    {
        /// <summary>
        ///     Модель
        /// </summary>
        private readonly IJalneLioWizardModel model;

        /// <summary>
        ///     Контроллер для управления главным окном — кнопки назад, вперёд и т.д.
        /// </summary>
        private readonly JalneLioWizardController controller;

        /// <summary>
        ///     Инициализирует контроллер для представления окна управления акциями и картами jalneLio
        /// </summary>
        /// <param name="popup">Представление</param>
        /// <param name="model">Модель</param>
        /// <param name="controller">Контроллер для управления главным окном — кнопки назад, вперёд и т.д.</param>
        internal JalneLioWizardViewController(IPopup popup, IJalneLioWizardModel model, JalneLioWizardController controller)
            : base(popup)
        {
            if (model == null)
                throw new ArgumentNullException("model");
            if (controller == null)
                throw new ArgumentNullException("controller");

            this.model = model;
            this.controller = controller;

            Events.JalneLioWizardForward += Events_JalneLioWizardForward;
            Events.JalneLioWizardBack += Events_JalneLioWizardBack;
            Events.JalneLioWizardCancel += Events_JalneLioWizardCancel;
        }

        protected override void DisposeCore()
        {
            base.DisposeCore();
            Events.JalneLioWizardForward -= Events_JalneLioWizardForward;
            Events.JalneLioWizardBack -= Events_JalneLioWizardBack;
            Events.JalneLioWizardCancel -= Events_JalneLioWizardCancel;
        }

        /// <summary>
        ///     Вход в окно
        /// </summary>
        public void Enter()
        {
            controller.Enter();
        }

        private void Events_JalneLioWizardForward(object sender, RoutedEventArgs e)
        {
            // The popup closes only when the controller accepts the step and the model reports
            // completion; a refused Forward leaves the wizard open.
            if (controller.Forward() && model.Completed)
            {
                // Completing while still on Authorization means every campaign step was skipped, so the
                // cashier is told no campaigns are active before the popup closes.
                if (model.CurrentStep == JalneLioWizardStep.Authorization)
                    MessageBox.ShowInfo(string.Format(BrdLocalResources.JalneLioWizardClosedBecauseNoCampaignsAreActiveFormat, model.JalneLioPaymentType.Name));

                ClosePopup(model.CalculateWizardResult());
            }
        }

        private void Events_JalneLioWizardBack(object sender, RoutedEventArgs routedEventArgs)
        {
            controller.Back();
        }

        private void Events_JalneLioWizardCancel(object sender, RoutedEventArgs routedEventArgs)
        {
            // Cancelling discards the wizard's choices, so it needs an explicit yes from the
            // cashier; answering no keeps the wizard open.
            if (MessageBox.ShowYesNo(BrdLocalResources.JalneLioWizardCancelConfirm, CommonUILocalResources.Warning))
            {
                controller.Cancel();
                // A null result tells the caller that the wizard was cancelled, not completed.
                ClosePopup(null);
            }
        }
    }
}
