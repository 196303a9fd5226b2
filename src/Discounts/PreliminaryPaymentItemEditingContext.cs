namespace Brarovo.CashServer.PaymentSystem.jalneLio.Discounts
{
	/// <summary>
	/// Контекст редактирования предварительной оплаты.
	/// </summary>
	sealed class PreliminaryPaymentItemEditingContext
	{
		/// <summary>
		/// Both values are set once in the constructor and never change.
		/// </summary>
		private readonly decimal _orderSum, _paymentSum;

		/// <summary>
		/// Сумма заказа.
		/// </summary>
		public decimal OrderSum => _orderSum;
		
		/// <summary>
		/// Сумма оплаты.
		/// </summary>
		public decimal PaymentSum => _paymentSum;

		public PreliminaryPaymentItemEditingContext(decimal orderSum, decimal paymentSum)
		{
            _orderSum = orderSum;
            _paymentSum = paymentSum;
		}
	}
}
