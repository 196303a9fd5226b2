using System;
using System.Globalization;
using System.Windows.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Converters
{
	/// <summary>
	/// Конвертер <see cref="UserSearchType" /> в отметку переключателя, чей тип поиска задан параметром.
	/// </summary>
	[ValueConversion(typeof(UserSearchType), typeof(bool))]
	sealed class UserSearchTypeToBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value != null && value.ToString() == (string)parameter;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only the checked button sets the search type; unchecking leaves it to the other button.
			return (bool)value ? Enum.Parse(typeof(UserSearchType), (string)parameter) : Binding.DoNothing;
		}
	}
}
