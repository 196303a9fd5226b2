/*
 * Turns a JalneLio wizard step into its localized title for WPF binding. Four steps have titles;
 * any other value throws. The conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Converters
{
	/// <summary>
	/// Конвертер <see cref="JalneLioWizardStep" /> в заголовок.
	/// </summary>
	[ValueConversion(typeof(JalneLioWizardStep), typeof(string))]
	sealed class JalneLioWizardStepToTitleConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unboxing throws if the bound value is null or is not a JalneLioWizardStep.
			var step = (JalneLioWizardStep) value;
			switch (step)
			{
				case JalneLioWizardStep.Authorization:
					return BrdLocalResources.JalneLioWizardStepAuthorizationTitle;
				case JalneLioWizardStep.MarketingCampaignFreeProducts:
					return BrdLocalResources.JalneLioWizardStepFreeProductsTitle;
				case JalneLioWizardStep.MarketingCampaignDiscounts:
					return BrdLocalResources.JalneLioWizardStepDiscountsTitle;
				case JalneLioWizardStep.Payment:
					return BrdLocalResources.JalneLioWizardStepPaymentTitle;
				default:
					// A step value with no case, such as an undefined numeric value, throws rather
					// than yielding an empty title.
					throw new ArgumentOutOfRangeException(nameof(value));
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Titles cannot be turned back into steps, so two-way bindings are not supported.
			throw new NotSupportedException();
		}
	}
}
