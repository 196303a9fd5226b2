using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.Guests;
using jalneLio.Service.Contracts.Front.Data.PromoActions;
using jalneLio.Service.Contracts.Front.Exceptions;
using Xunit;

namespace JalneLio.Tests
{
    /// <summary>
    /// The service part of the WPF-bound jobs (bind a card to a phone, activate by code, wallet
    /// balances, the customer wizard), called as their controllers call the facade.
    /// </summary>
    public class FacadeTests
    {
        private const string NewCard = "4276380012345678";
        private const string NewPhone = "+79998887766";

        [Fact]
        public void BindPhoneNumberAndCardSendsAnActivationCodeForTheCardAndPhone()
        {
            using (var front = TestFront.Start())
            {
                JalneLioServiceFacade.Instance.BindPhoneNumberAndCard(NewCard, NewPhone);

                var pending = front.Service.State.PendingBindings.Single();
                Assert.Equal(NewCard, pending.ExternalId);
                Assert.Equal(NewPhone, pending.Phone);
                Assert.Matches("^[0-9]{6}$", pending.Code);
            }
        }

        [Fact]
        public void ActivateExternalIdWithTheSentCodeBindsTheCardToTheGuestOfThePhone()
        {
            using (var front = TestFront.Start())
            {
                var facade = JalneLioServiceFacade.Instance;
                facade.BindPhoneNumberAndCard(NewCard, NewPhone);
                var code = front.Service.State.PendingBindings.Single().Code;

                facade.ActivateExternalId(code);

                Assert.NotNull(front.Service.State.FindGuest(NewCard));
                Assert.Same(front.Service.State.FindGuest(NewPhone), front.Service.State.FindGuest(NewCard));
                Assert.Empty(front.Service.State.PendingBindings);
            }
        }

        [Fact]
        public void ActivateExternalIdWithAWrongCodeFailsAsJalneLioExceptionTheActivationPopupShows()
        {
            using (var front = TestFront.Start())
            {
                var facade = JalneLioServiceFacade.Instance;
                facade.BindPhoneNumberAndCard(NewCard, NewPhone);
                // Any code other than the sent one will do. Of two fixed candidates, the one that
                // differs from the pending code is taken, so the wrong code can never match by
                // chance.
                var wrongCode = front.Service.State.PendingBindings.Single().Code == "111111" ? "222222" : "111111";

                var error = Assert.Throws<JalneLioException>(() => facade.ActivateExternalId(wrongCode));

                // The fault reason must be the not-activated one, and the card must still have no
                // guest after the failed attempt.
                Assert.Equal(JalneLioFaultReason.JalneLioNotActivated, error.FaultReason);
                Assert.Null(front.Service.State.FindGuest(NewCard));
            }
        }

        [Fact]
        public void GetUserWalletsOfACardGivesEachWalletWithItsIdAndBalance()
        {
            using (TestFront.Start())
            {
                // The config page and the top-up popup ask for the wallets of the card they got.
                var wallets = JalneLioServiceFacade.Instance.GetUserWallets("1859038933079021", UserSearchScope.CardNumber);

                // The invariant culture keeps the decimal point the same whatever the machine's
                // locale. The sequence comparison also fixes the order in which the wallets come
                // back.
                Assert.Equal(new[] { "Bonus 120.00", "Deposit 1000.00" },
                    wallets.Select(w => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1:0.00}", w.Wallet.Name, w.Balance)));
                // One of the wallets must carry exactly this id.
                Assert.Contains(wallets, w => w.Id == new Guid("0b7d8a41-0003-4c55-8f00-00000000c002"));
            }
        }

        [Fact]
        public void GetUserWalletsOfAnUnknownCardFailsAsJalneLioExceptionThePageShows()
        {
            using (TestFront.Start())
            {
                // No guest has this card, and the facade throws a JalneLioException.
                Assert.Throws<JalneLioException>(() => JalneLioServiceFacade.Instance.GetUserWallets("4000000000000002", UserSearchScope.CardNumber));
            }
        }

        [Fact]
        public void GetOrCreateUserRegistersTheDeliveryCustomerWithHisPhone()
        {
            using (var front = TestFront.Start())
            {
                var facade = JalneLioServiceFacade.Instance;
                var result = facade.GetOrCreateUser(new CreateUserRequest
                {
                    Name = "Dina",
                    SurName = "Orlova",
                    MainPhone = NewPhone,
                    Phones = new[] { NewPhone },
                });

                var guest = front.Service.State.FindGuest(NewPhone);
                // The result's LoginEntryId is the id of the guest now found by the phone, and the
                // guest's name joins the first and last names.
                Assert.Equal(guest.Id, result.LoginEntryId);
                Assert.Equal("Dina Orlova", guest.Name);
            }
        }

        [Fact]
        public void TryActivateKeywordOnTheDeliveryOrderOffersTheFreeProductsAndTheCard()
        {
            using (var front = TestFront.Start())
            {
                front.Execute("order Soup=350");
                var identity = new JalneLioCardIdentity("50010011", JalneLioExternalIdType.Barcode);

                var result = JalneLioServiceFacade.Instance.TryActivateKeyword(
                    identity, front.Order.CreateJalneLioOrderInfo(front.PaymentType), front.PaymentType.JalneLioPaymentCode);

                Assert.Equal(KeywordActivationStatus.Success, result.Status);
                // The answer lists dish code 101 as free, and its card info converts to Anna's
                // card with a balance of 500.
                Assert.Equal(new[] { "101" }, result.PromoDishesCodes);
                // The free-products step turns the answer's card info into the wizard's card.
                var card = JalneLioServiceFacade.ConvertToJalneLioCard(result.CardInfo);
                Assert.Equal(identity.ExternalId, card.Identity.ExternalId);
                Assert.Equal(500m, card.Balance);
            }
        }

        [Fact]
        public async Task GetUserPhotoTaskGivesTheGuestPhotoAndNullForAGuestWithoutOne()
        {
            // A new folder per run keeps the edited guests file apart from other runs and from the
            // guests.xml beside the tests.
            var folder = Path.Combine(Path.GetTempPath(), "JalneLioTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var photo = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(folder, "anna.png"), photo);
            var guests = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guests.xml"));
            // Only Anna gets the photo attribute, which names the file written into the same
            // folder. Boris keeps none.
            guests.Root.Elements("guest").First(g => (string)g.Attribute("name") == "Anna Petrova").SetAttributeValue("photo", "anna.png");
            var guestsFile = Path.Combine(folder, "guests.xml");
            guests.Save(guestsFile);

            using (TestFront.Start(guestsFile))
            {
                var facade = JalneLioServiceFacade.Instance;
                var anna = facade.GetCardInfoForNumber("50010011", UserSearchScope.BarcodeString);
                var boris = facade.GetCardInfoForNumber("2980000000171", UserSearchScope.BarcodeString);
                Assert.True(anna.UserData.HasPhoto);
                Assert.False(boris.UserData.HasPhoto);

                // The photo bytes come back exactly as written. A guest without a photo gives a
                // null result rather than an empty photo.
                Assert.Equal(photo, (await facade.GetUserPhotoTask(anna.Identity, CancellationToken.None)).Photo);
                Assert.Null(await facade.GetUserPhotoTask(boris.Identity, CancellationToken.None));
            }
        }
    }
}
