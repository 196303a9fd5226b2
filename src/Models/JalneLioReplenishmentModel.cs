/*
 * Holds the state for topping up a card: a money-entry numpad model made once in the constructor,
 * and a bindable Card property that callers set.
 */
using System.Windows;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    internal sealed class JalneLioReplenishmentModel : DisposableModelBase<JalneLioReplenishmentModel>
    {
        private readonly IMoneyValueInputModel sumNumpadState;

        public IMoneyValueInputModel SumNumpadState
        {
            get { return sumNumpadState; }
        }

        public JalneLioReplenishmentModel()
        {
            // The numpad model goes through AddDisposable, and what it returns is kept in a
            // readonly field that is never replaced.
            sumNumpadState = AddDisposable(ModelFactory.GetMoneyValueInput());
        }
        
        public JalneLioCard Card
        {
            get { return (JalneLioCard)GetValue(CardProperty); }
            set { SetValue(CardProperty, value); }
        }
        public static readonly DependencyProperty CardProperty =
            Register(m => m.Card);
    }
}
