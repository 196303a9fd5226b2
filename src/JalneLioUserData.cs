/*
 * Plain mutable holder for a jalneLio user's profile. Each value lives in a private field behind a
 * get/set property that assigns and returns it unchanged, with no validation or change
 * notification.
 */
using System;
using Brarovo.Framework.Attributes.JetBrains;

using JalneLioUserSex = jalneLio.Service.Contracts.Front.Data.JalneLioUserSex;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    [PublicAPI]
    public class JalneLioUserData
    {
        string fullName;
        DateTime? firstVisit;
        JalneLioUserSex? sex;
        DateTime? birthday;
        /// <summary>
        /// Balance is non-nullable and reads as zero until set, unlike the nullable birthday, first
        /// visit and visit count.
        /// </summary>
        decimal balance;
        int? visitsCount;
        bool hasPhoto;
        Guid loginEntryId;

        public string FullName
        {
            get { return fullName; }
            set { fullName = value; }
        }

        public DateTime? Birthday
        {
            get { return birthday; }
            set { birthday = value; }
        }

        public decimal Balance
        {
            get { return balance; }
            set { balance = value; }
        }

        public bool HasPhoto
        {
            get { return hasPhoto; }
            set { hasPhoto = value; }
        }

        public int? VisitsCount
        {
            get { return visitsCount; }
            set { visitsCount = value; }
        }

        public DateTime? FirstVisit
        {
            get { return firstVisit; }
            set { firstVisit = value; }
        }

        public Guid LoginEntryId
        {
            get { return loginEntryId; }
            set { loginEntryId = value; }
        }
    }
}
