/*
 * Builds the display state of a customer info dialog in its constructor from user data and an
 * optional sequence of discount campaigns. Values fixed by that data are read-only dependency
 * properties whose private keys let only this class set them. Photo, Description,
 * CancelButtonText, OkButtonVisible and ErrorMessage stay writable for callers. DetailsItems holds
 * ready-formatted text lines built from the user data. SetPhoto fills the photo later, separately
 * from construction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using jalneLio.Service.Contracts.Front.Data;
using Brarovo.CashServer.Services.Data;
using Brarovo.Front.Localization.Resources;
using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
using Brarovo.Front.Common.Ui.Core.Collections;
using Brarovo.Front.Common.Ui.MvcFramework;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.Framework.Common.Currency;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    internal sealed class JalneLioUserInfoModel : ModelBase<JalneLioUserInfoModel>, IJalneLioUserInfoModel
    {
        /// <summary>
        /// Read-only pattern: the key stays private for setting, and the public DependencyProperty
        /// taken from it is what bindings use.
        /// </summary>
        private static readonly DependencyPropertyKey FullNamePropertyKey =
            RegisterReadOnly(m => m.FullName);
        public static readonly DependencyProperty FullNameProperty = FullNamePropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey BalancePropertyKey =
            RegisterReadOnly(m => m.Balance);
        public static readonly DependencyProperty BalanceProperty = BalancePropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey BirthdayPropertyKey =
            RegisterReadOnly(m => m.Birthday);
        public static readonly DependencyProperty BirthdayProperty = BirthdayPropertyKey.DependencyProperty;

        /// <summary>
        /// Unlike most properties here, Photo is registered writable, so SetPhoto or any caller can
        /// assign it.
        /// </summary>
        public static readonly DependencyProperty PhotoProperty =
            Register(m => m.Photo);

        private static readonly DependencyPropertyKey DialogTitlePropertyKey =
            RegisterReadOnly(m => m.DialogTitle);
        public static readonly DependencyProperty DialogTitleProperty = DialogTitlePropertyKey.DependencyProperty;

        public static readonly DependencyProperty DescriptionProperty =
            Register(m => m.Description);

        public static readonly DependencyProperty CancelButtonTextProperty =
            Register(m => m.CancelButtonText);

        public static readonly DependencyProperty OkButtonVisibleProperty =
            Register(m => m.OkButtonVisible);

        public static readonly DependencyProperty ErrorMessageProperty =
            Register(m => m.ErrorMessage);

        private static readonly DependencyPropertyKey DiscountMarketingCampaignsVisiblePropertyKey =
            RegisterReadOnly(m => m.DiscountMarketingCampaignsVisible);
        public static readonly DependencyProperty DiscountMarketingCampaignsVisibleProperty = DiscountMarketingCampaignsVisiblePropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey DetailsItemsPropertyKey =
            RegisterReadOnly(m => m.DetailsItems);
        public static readonly DependencyProperty DetailsItemsProperty = DetailsItemsPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey DiscountMarketingCampaignsPropertyKey =
            RegisterReadOnly(m => m.DiscountMarketingCampaigns);
        public static readonly DependencyProperty DiscountMarketingCampaignsProperty = DiscountMarketingCampaignsPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey TotalPropertyKey =
            RegisterReadOnly(m => m.Total);
        public static readonly DependencyProperty TotalProperty = TotalPropertyKey.DependencyProperty;

        public JalneLioUserInfoModel(JalneLioUserData userData, IEnumerable<DiscountMarketingCampaign> discountMarketingCampaigns)
        {
            // Title and list are assigned before the null check, so even without user data the
            // dialog has a title and a non-null, empty list to bind to.
            DialogTitle = JalneLioCommon.GetPaymentSystemName();
            DetailsItems = new ObservableCollectionEx<string>();
            // With null userData construction stops here, leaving name, balance, birthday,
            // campaigns and total unset.
            if (userData == null)
                return;

            if (discountMarketingCampaigns != null)
            {
                // Materialised once so the sequence is enumerated a single time, then reused for
                // Any, storing and Sum; the List itself becomes the stored value.
                List<DiscountMarketingCampaign> campaigns = discountMarketingCampaigns.ToList();
                // An empty sequence is treated like null: visibility is not set and Total is not
                // assigned.
                if (campaigns.Any())
                {
                    DiscountMarketingCampaignsVisible = true;
                    DiscountMarketingCampaigns = campaigns;
                    // Example: two campaigns with TotalDiscount 50 and 25 give Total 75.
                    Total = campaigns.Sum(x => x.TotalDiscount);
                }
            }

            FullName = userData.FullName;
            Balance = userData.Balance;
            Birthday = userData.Birthday;
            // Line order is fixed: name, then balance formatted by CurrencyHelper, then birthday,
            // first visit and visit count, each added only when the value is present.
            DetailsItems.Add(userData.FullName);
            DetailsItems.Add(string.Format(JalneLioLocalResources.UserInfoBalance, CurrencyHelper.MoneyToString(userData.Balance)));

            // The "d" format gives the short date pattern of the current culture.
            if (userData.Birthday.HasValue)
                DetailsItems.Add(string.Format(JalneLioLocalResources.UserInfoBirthday, userData.Birthday.Value.ToString("d")));
            if (userData.FirstVisit.HasValue)
                DetailsItems.Add(string.Format(JalneLioLocalResources.UserInfoFirstVisit, userData.FirstVisit.Value.ToString("d")));
            // The count is passed as a number, so its formatting comes from the localized
            // template.
            if (userData.VisitsCount.HasValue)
                DetailsItems.Add(string.Format(JalneLioLocalResources.UserInfoVisitsCount, userData.VisitsCount.Value));
        }

        /// <summary>
        /// A null photo is ignored and leaves any earlier Photo in place instead of clearing it.
        /// </summary>
        public void SetPhoto(JalneLioUserPhoto jalneLioUserPhoto)
        {
            if (jalneLioUserPhoto != null)
                Photo = jalneLioUserPhoto.ToBitmapImage();
        }

        public string FullName
        {
            get { return (string)GetValue(FullNameProperty); }
            private set { SetValue(FullNamePropertyKey, value); }
        }

        public decimal Balance
        {
            get { return (decimal)GetValue(BalanceProperty); }
            private set { SetValue(BalancePropertyKey, value); }
        }

        public DateTime? Birthday
        {
            get { return (DateTime?)GetValue(BirthdayProperty); }
            private set { SetValue(BirthdayPropertyKey, value); }
        }

        public BitmapImage Photo
        {
            get { return (BitmapImage)GetValue(PhotoProperty); }
            set { SetValue(PhotoProperty, value); }
        }

        public string DialogTitle
        {
            get { return (string)GetValue(DialogTitleProperty); }
            private set { SetValue(DialogTitlePropertyKey, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public string CancelButtonText
        {
            get { return (string)GetValue(CancelButtonTextProperty); }
            set { SetValue(CancelButtonTextProperty, value); }
        }

        public bool OkButtonVisible
        {
            get { return (bool)GetValue(OkButtonVisibleProperty); }
            set { SetValue(OkButtonVisibleProperty, value); }
        }

        public string ErrorMessage
        {
            get { return (string)GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }

        public bool DiscountMarketingCampaignsVisible
        {
            get { return (bool)GetValue(DiscountMarketingCampaignsVisibleProperty); }
            private set { SetValue(DiscountMarketingCampaignsVisiblePropertyKey, value); }
        }

        /// <summary>
        /// Assigned once in the constructor; later changes go through the collection's own methods,
        /// not this setter.
        /// </summary>
        public ObservableCollectionEx<string> DetailsItems
        {
            get { return (ObservableCollectionEx<string>)GetValue(DetailsItemsProperty); }
            private set { SetValue(DetailsItemsPropertyKey, value); }
        }

        /// <summary>
        /// Holds the List built in the constructor, or stays unset when no campaigns were given.
        /// </summary>
        public IEnumerable<DiscountMarketingCampaign> DiscountMarketingCampaigns
        {
            get { return (IEnumerable<DiscountMarketingCampaign>)GetValue(DiscountMarketingCampaignsProperty); }
            private set { SetValue(DiscountMarketingCampaignsPropertyKey, value); }
        }

        public decimal Total
        {
            get { return (decimal)GetValue(TotalProperty); }
            private set { SetValue(TotalPropertyKey, value); }
        }
    }
}
