/*
 * Runs a guest-identification and payment wizard over one shared model. The steps come in a fixed
 * order: authorization, free products, discounts, then payment. GetFirstActiveStepOrDefault calls
 * Init on each candidate as the wizard reaches it. Init decides whether that step must be shown.
 * Steps passed over are Skip-ped, which for most steps means a silent Complete. The CurrentStep
 * setter writes the current step type, the back flag and the finish flag into the model. Forward
 * completes and exits the current step and enters the next active one, or calls model.Complete
 * when none remain. The authorization step listens for card swipes only while shown and loads the
 * guest photo in the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.Guests;
using jalneLio.Service.Contracts.Front.Data.PromoActions;
using log4net;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Localization.Resources;
using Brarovo.Front.Common.Ui;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Common.Ui.MvcFramework.Windows;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Framework.Data;
using System.Reactive.Disposables;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Controllers
{
	/// <summary>
	/// Keeps the step array and the index of the shown step. Every move between steps goes through
	/// the CurrentStep setter, so the model flags stay in step with the index.
	/// </summary>
	internal sealed class JalneLioWizardController : Controller
	{
		private readonly IJalneLioWizardModel model;
		private readonly StepBase[] steps;
		private readonly IInputObservable inputEvents;

		/// <summary>
		/// Starts at 0, so the setter's early return treats the first array entry as already
		/// current before any move.
		/// </summary>
		private int currentStepIndex;

		internal JalneLioWizardController(IJalneLioWizardModel model, IInputObservable inputEvents)
		{
			if (model == null)
				throw new ArgumentNullException(nameof(model));

			if (inputEvents == null)
				throw new ArgumentNullException(nameof(inputEvents));

			this.model = model;
			this.inputEvents = inputEvents;

			// Built last, because the steps need the model and input events that were just checked
			// and stored.
			steps = GetSteps();
		}

		/// <summary>
		/// The setter accepts only an active step that belongs to the array. It then derives the
		/// model flags from the new position.
		/// </summary>
		private StepBase CurrentStep
		{
			get
			{
				return steps[currentStepIndex];
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException(nameof(value));

				if (!value.IsActive)
					throw new ArgumentException("Current step must be active.", nameof(value));

				var newStepIndex = steps.IndexOf(value);
				if (newStepIndex == -1)
					throw new ArgumentOutOfRangeException(nameof(value));

				if (newStepIndex == currentStepIndex)
					return;

				currentStepIndex = newStepIndex;
				model.CurrentStep = value.StepType;

				// Back is offered when an earlier active step exists and it is not authorization.
				// With authorization and discounts active and payment current, the last earlier
				// active step is discounts, so Back is enabled. With only authorization before the
				// current step, Back is disabled.
				var previousSteps = steps.Take(currentStepIndex).Where(step => step.IsActive).ToList();
				if (previousSteps.Count > 0)
				{
					var previousStep = previousSteps.Last();
					model.IsBackEnabled = !(previousStep is StepAuthorization);
				}
				else
				{
					model.IsBackEnabled = false;
				}

				// True only at the last array slot (payment), not at the last step that happens to
				// be active.
				model.CanGoFinish = currentStepIndex == steps.Length - 1;
			}
		}

		/// <summary>
		/// Array order is the wizard order. Only the authorization step is registered for disposal,
		/// since it owns swipe subscriptions and a photo request.
		/// </summary>
		private StepBase[] GetSteps()
		{
			return new StepBase[]
			{
				AddDisposable(new StepAuthorization(model, inputEvents)),
				new StepMarketingCampaignFreeProducts(model),
				new StepMarketingCampaignDiscounts(model),
				new StepPayment(model)
			};
		}

		/// <summary>
		/// Returns true when there is a step to show. Steps before the first active one are
		/// skipped, so their Complete runs silently.
		/// </summary>
		public bool Init()
		{
			var activeStep = GetFirstActiveStepOrDefault(steps);
			if (activeStep != null)
			{
				steps.TakeWhile(step => step != activeStep).ForEach(inactiveStep => inactiveStep.Skip());
				CurrentStep = activeStep;
				return true;
			}

			// A crash stops the search and returns false without skipping anything.
			if (steps.Any(step => step.IsCrashed))
				return false;

			// No step needs showing and none crashed, so every step is completed silently before
			// returning false.
			steps.ForEach(step => step.Skip());
			return false;
		}

		/// <summary>
		/// Init is re-run on each candidate in the given order, so calling this again reloads step
		/// state. It returns the first active step, or null when none is active or a step crashes.
		/// Candidates after a crashed step are never initialized.
		/// </summary>
		private static StepBase GetFirstActiveStepOrDefault(IEnumerable<StepBase> possibleSteps)
		{
			if (possibleSteps == null)
				throw new ArgumentNullException(nameof(possibleSteps));

			foreach (var step in possibleSteps)
			{
				step.Init();
				if (step.IsCrashed)
					break;

				if (step.IsActive)
					return step;
			}

			return null;
		}

		public void Enter()
		{
			CurrentStep.Enter();
		}

		public void Back()
		{
			// Candidates are the earlier steps, nearest first, each re-initialized. Earlier steps
			// found inactive are not skipped. If none is active, nothing changes.
			var previousActiveStep = GetFirstActiveStepOrDefault(steps.TakeWhile(step => step != CurrentStep).Reverse().ToList());
			if (previousActiveStep != null)
			{
				// Exit comes before the switch, so the old step drops its subscriptions and event
				// handlers.
				CurrentStep.Exit();
				CurrentStep = previousActiveStep;
				CurrentStep.Enter();
			}
		}

		public void Cancel()
		{
			CurrentStep.Cancel();
		}

		/// <summary>
		/// Returns false only when the current step refuses to complete. It returns true both when
		/// it moves on and when the wizard finishes.
		/// </summary>
		public bool Forward()
		{
			if (!CurrentStep.Complete())
				return false;

			CurrentStep.Exit();

			var nextStepCandidates = steps.SkipWhile(step => step != CurrentStep).Skip(1).ToList();
			var nextStep = GetFirstActiveStepOrDefault(nextStepCandidates);

			// Skips the steps between the current one and the next. When nextStep is null, every
			// remaining candidate is skipped.
			nextStepCandidates.TakeWhile(step => step != nextStep).ForEach(inactiveStep => inactiveStep.Skip());

			if (nextStep != null)
			{
				CurrentStep = nextStep;
				CurrentStep.Enter();
			}
			else
			{
				model.Complete();
			}

			return true;
		}

		/// <summary>
		/// Identifies the guest from a card already on the model, from a known identity, or by
		/// phone. If that fails it stays active and waits for typed input or a swipe. The step is
		/// shown only when automatic identification fails.
		/// </summary>
		private sealed class StepAuthorization : StepBase, IDisposable
		{
			private readonly IInputObservable inputEvents;
			private CancellationTokenSource photoCancelTokenSource;
			/// <summary>
			/// cardSubscriptions is itself added to resources, so Dispose also removes any live
			/// swipe subscriptions.
			/// </summary>
			private readonly CompositeDisposable resources = new CompositeDisposable();
			private readonly CompositeDisposable cardSubscriptions = new CompositeDisposable();

			public StepAuthorization(IJalneLioWizardModel model, IInputObservable inputEvents)
				: base(model)
			{
				if (inputEvents == null)
					throw new ArgumentNullException(nameof(inputEvents));

				this.inputEvents = inputEvents;
				// The holder made by the card processor is kept until Dispose releases it with the
				// other resources.
				AddDisposable(MainControllerInstance.Instance.CardProcessor.CreateProcessorPriorityThresholdHolder(10));
				AddDisposable(cardSubscriptions);
			}

			/// <summary>
			/// Cancelling first stops a pending photo continuation from touching the model after
			/// disposal.
			/// </summary>
			public void Dispose()
			{
				photoCancelTokenSource?.Cancel();
				resources.Dispose();
			}

			private void AddDisposable<T>(T resource)
				where T : IDisposable
			{
				resources.Add(resource);
			}

			public override JalneLioWizardStep StepType
			{
				get
				{
					return JalneLioWizardStep.Authorization;
				}
			}

			public override void Init()
			{
				IsCrashed = false;

				// Reset on every Init; Complete skips the typed-number lookup when this flag is
				// false.
				Model.FromUserInput = true;

				if (Model.Card != null)
				{
					IsActive = !CheckCard(Model.Card, fromUserInput: false, needForward: false);
					if (IsActive)
						Model.ClearCard();

					return;
				}

				if (Model.Identity != null)
				{
					// A service failure in the lookup sets IsCrashed, which makes the controller
					// stop at this step.
					IsActive = !ProcessByCardNumber(
						Model.Identity.ExternalId,
						Model.Identity.ExternalIdType.ToUserSearchScope(),
						fromUserInput: true,
						needForward: false);
					return;
				}

				var authorizationByClientEnabled = DeliverySettings.Instance.Settings.AuthorizationByClientEnabled;
				// With client authorization turned off the step is always shown. Otherwise it is
				// shown only when the phone lookup fails.
				IsActive = !authorizationByClientEnabled || !SimpleAuthorize();
			}

			public override void Enter()
			{
				// Swipes are taken only while this step is shown: Exit removes the subscriptions
				// and a later Enter makes them again.
				cardSubscriptions.Add(inputEvents.SubscribeToCardRolled(OnCardRolledEvent, OnCardError, "JalneLioPreliminaryPayments", 10));
				cardSubscriptions.Add(inputEvents.SubscribeToCardRolled(OnCardRolledEvent, OnCardError, "jalneLioEvtazo", 10));
			}

			public override void Exit()
			{
				cardSubscriptions.Clear();
			}

			/// <summary>
			/// Looks up the typed number or barcode. An empty entry shows an error only in
			/// interactive mode and blocks moving on either way.
			/// </summary>
			public override bool Complete()
			{
				if (!Model.FromUserInput)
					return true;

				var cardNumberOrBarcode = Model.GetCardNumberOrBarcode();
				var userSearchScope = Model.UserSearchType.ToUserSearchScope();
				if (cardNumberOrBarcode.IsNullOrEmpty())
				{
					if (Model.Interactive)
					{
                        MessageBox.ShowError(Front.Localization.Resources.JalneLioLocalResources.WizardAuthorizationCodeIsEmptyError);
                    }

					return false;
				}

				return ProcessByCardNumber(cardNumberOrBarcode, userSearchScope, fromUserInput: true, needForward: false);
			}

			/// <summary>
			/// Deliberately empty: unlike the base class, passing over authorization never calls
			/// Complete or starts a lookup.
			/// </summary>
			public override void Skip()
			{
			}

			/// <summary>
			/// A service exception is logged, shown, marks the step crashed and returns false. A
			/// card that is simply not found returns false without a crash.
			/// </summary>
			private bool ProcessByCardNumber(string number, UserSearchScope userSearchScope, bool fromUserInput, bool needForward)
			{
				JalneLioCard card;
				try
				{
					card = RetrieveCardByUserInput(number, userSearchScope);
				}
				catch (JalneLioException ex)
				{
					Log.Error(ex);
					MessageBox.ShowError(string.Format(JalneLioLocalResources.WizardClientAuthorizationFailedFormat, ex.Message));
					IsCrashed = true;
					return false;
				}

				return CheckCard(card, fromUserInput, needForward);
			}

			private bool CheckCard(JalneLioCard card, bool fromUserInput, bool needForward)
			{
				if (card == null)
				{
					MessageBox.ShowInfo(string.Format(JalneLioLocalResources.WizardClientAuthorizationFailedFormat, JalneLioLocalResources.JalneLioCardNotFound));
					return false;
				}

				InitCard(card, fromUserInput);

				// Only the swipe path asks for this, raising the forward event with a null sender
				// so the wizard moves on by itself.
				if (needForward)
					Events.OnJalneLioWizardForward(null);

				return true;
			}

			private JalneLioCard RetrieveCardByUserInput(string number, UserSearchScope userSearchScope)
			{
                return ViewManager.ExecuteWithProgressBar(
                    () => JalneLioServiceFacade.Instance.GetCardInfoForNumber(number, userSearchScope),
                    JalneLioLocalResources.RequestingJalneLioCardInfo);
            }

			/// <summary>
			/// Ignores card data of other kinds and leaves it unhandled. Evtazo data is converted
			/// first. The event is marked handled even if conversion gives null, in which case
			/// CheckCard shows the not-found message.
			/// </summary>
			private void OnCardRolledEvent(object sender, CardRolledEventArgs e)
			{
				var evtazoCard = e.CardInfo as EvtazoCard;
				var jalneLioCard = e.CardInfo as JalneLioCard;
				if (evtazoCard == null && jalneLioCard == null)
					return;

				if (evtazoCard != null)
				{
					jalneLioCard = JalneLioOperations.TryGetJalneLioCard(evtazoCard);
				}

				e.Handled = true;

				CheckCard(jalneLioCard, fromUserInput: false, needForward: true);
			}

			/// <summary>
			/// Only EventArgs&lt;object&gt; with a non-null value is shown. The message box is
			/// raised through UiDispatcher.
			/// </summary>
			private static void OnCardError(object sender, EventArgs e)
			{
				var errorMessage = (e as EventArgs<object>)?.Value;
				if (errorMessage == null)
					return;

				var error = errorMessage.ToString();
				UiDispatcher.Execute(() => MessageBox.ShowError(error));
			}

			/// <summary>
			/// Fills the model with the card, then either starts the photo request or records that
			/// the guest has no photo.
			/// </summary>
			private void InitCard(JalneLioCard card, bool fromUserInput)
			{
				if (card == null)
					throw new ArgumentNullException(nameof(card));

				Model.InitCard(card, fromUserInput);

				if (card.UserData.HasPhoto)
				{
					StartGetUserPhotoTask();
				}
				else
				{
					Model.SetPhotoError(JalneLioLocalResources.UserPhotoNotSet);
				}
			}

			private void StartGetUserPhotoTask()
			{
				// The previous request is cancelled before a new token source replaces it, so an
				// earlier guest's photo cannot overwrite the current one.
				photoCancelTokenSource?.Cancel();
				photoCancelTokenSource = new CancellationTokenSource();
				var getPhotoTask = JalneLioServiceFacade.Instance.GetUserPhotoTask(Model.Card.Identity, photoCancelTokenSource.Token);

				// The success continuation runs on the scheduler of the calling context and only
				// if the request completed. Passing the token cancels it when a newer request
				// replaces this one.
				var taskContinuationOptions = TaskContinuationOptions.OnlyOnRanToCompletion;
				var taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
				var taskContinuation = getPhotoTask.ContinueWith(t =>
				{
					if (t.Result != null)
					{
						Model.SetPhoto(t.Result);
					}
					else
					{
						Model.SetPhotoError(JalneLioLocalResources.ErrorWhileGettingPhoto);
					}
				}, photoCancelTokenSource.Token, taskContinuationOptions, taskScheduler);

				// Faults of both the request and the success continuation go to the same handler.
				getPhotoTask.ContinueWith(GetUserPhotoTaskErrorHandler, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
				taskContinuation.ContinueWith(GetUserPhotoTaskErrorHandler, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
			}
			private void GetUserPhotoTaskErrorHandler(Task task)
			{
				var exception = task.Exception;
				// Reads the field, which holds the newest token source. Errors arriving after that
				// source was cancelled are dropped.
				if (photoCancelTokenSource != null && photoCancelTokenSource.IsCancellationRequested)
					return;

				Log.Error("Error on GetUserPhoto", exception);
				Model.SetPhotoError(JalneLioLocalResources.ErrorWhileGettingPhoto);
			}

			private bool SimpleAuthorize()
			{
				var result = ProcessByCardNumber(Model.Phone, UserSearchScope.ByPhoneOnly, fromUserInput: true, needForward: false);
				if (!result)
				{
					Log.Info("Couldn't authorize customer by phone.");
				}

				return result;
			}
		}

		/// <summary>
		/// Lifecycle shared by all steps. Init sets IsActive and may set IsCrashed. Enter and Exit
		/// bracket the time a step is shown. Complete validates and applies the step. Skip
		/// completes a step that was never shown.
		/// </summary>
		private abstract class StepBase
		{
			private ILog log;

			private readonly IJalneLioWizardModel model;

			protected StepBase(IJalneLioWizardModel model)
			{
				if (model == null)
					throw new ArgumentNullException(nameof(model));

				this.model = model;

				IsActive = false;
				IsCrashed = false;
			}

			public abstract JalneLioWizardStep StepType { get; }

			public bool IsActive { get; protected set; }

			public bool IsCrashed { get; protected set; }

			protected IJalneLioWizardModel Model
			{
				get
				{
					return model;
				}
			}

			protected ILog Log
			{
				get
				{
					// Created on first use, named after the concrete step type.
					return log ?? (log = LogFactory.Instance.GetLogger(GetType()));
				}
			}

			public abstract void Init();

			public abstract void Enter();

			public abstract void Exit();

			/// <summary>
			/// Any step's cancel first removes free products added to the model, then exits.
			/// </summary>
			public void Cancel()
			{
				Model.ExcludeFreeProductsAdded();
				Exit();
			}

			/// <summary>
			/// A step passed over must still complete. If it refuses, the wizard state is
			/// inconsistent, so this throws.
			/// </summary>
			public virtual void Skip()
			{
				if (!Complete())
					throw new InvalidOperationException($"Step {GetType()} is not active, but cannot be completed.");
			}

			public abstract bool Complete();
		}

		private sealed class StepMarketingCampaignDiscounts : StepBase
		{
			public StepMarketingCampaignDiscounts(IJalneLioWizardModel model)
				: base(model)
			{
			}

			public override JalneLioWizardStep StepType
			{
				get
				{
					return JalneLioWizardStep.MarketingCampaignDiscounts;
				}
			}

			/// <summary>
			/// Clears previous campaigns and runs keyword activation under a progress bar. A
			/// service error is logged and leaves the step inactive.
			/// </summary>
			public override void Init()
			{
				Model.DiscountMarketingCampaigns.Clear();
				IsActive = false;

				var orderInfo = Model.GetOrderInfo();
				var identity = Model.Card.Identity;
				var jalneLioPaymentCode = Model.JalneLioPaymentType.JalneLioPaymentCode;

				var activationResult = ViewManager.ExecuteWithProgressBar(
                    () =>
					{
						try
						{
							return  JalneLioServiceFacade.Instance.TryActivateKeyword(identity, orderInfo, jalneLioPaymentCode);
						}
						catch (JalneLioException ex)
						{
							Log.Debug(ex);
							return null;
						}
					},
                    JalneLioLocalResources.WizardKeywordActivationInProgress);

				if (activationResult == null)
					return;

				ProcessActivationResult(activationResult);
			}

			public override void Enter()
			{
			}

			public override void Exit()
			{
			}

			public override bool Complete()
			{
				return true;
			}

			private void ProcessActivationResult(KeywordActivationResult activationResult)
			{
				Log.InfoFormat("KeywordActivationResult: {0}", activationResult.Status);
				// Any status other than NotValid refreshes the card and drops campaigns whose
				// total discount is zero. It then applies the card discount to the order, showing
				// a message for each discount item.
				if (activationResult.Status != KeywordActivationStatus.NotValid)
				{
					var card = JalneLioServiceFacade.GetJalneLioCard(activationResult.CardInfo);
					Model.InitCard(card, Model.FromUserInput);

					Model.DiscountSums = card.DiscountSums;
					if (card.DiscountMarketingCampaigns != null)
						Model.SetDiscountMarketingCampaigns(card.DiscountMarketingCampaigns.Where(dc => dc.TotalDiscount != decimal.Zero));

					if (card.DiscountInfo != null)
					{
						JalneLioOperations.TryToApplyDiscount(Model.Order, card, discountItem =>
						{
							ServiceFactory.Instance.UserInteraction.ShowOk(JalneLioOperations.GetDiscountItemDescription(discountItem), CommonUILocalResources.Information);
						},
						(JalneLioPluginContext.PointOfSaleService.GetPointOfSale(Model.Order.Id)));
					}
				}

				// Shown only when a campaign remains. With totals of 0 and 150, one campaign is
				// kept and the step is active.
				IsActive = Model.DiscountMarketingCampaigns.Count > 0;
			}
		}

		private sealed class StepMarketingCampaignFreeProducts : StepBase
		{
			public StepMarketingCampaignFreeProducts(IJalneLioWizardModel model)
				: base(model)
			{
			}

			public override JalneLioWizardStep StepType
			{
				get
				{
					return JalneLioWizardStep.MarketingCampaignFreeProducts;
				}
			}

			public override void Init()
			{
				// Removing products added earlier keeps a re-run Init, for example after Back,
				// from adding them twice.
				Model.ExcludeFreeProductsAdded();
				IsActive = false;

                var orderInfo = Model.GetOrderInfo();
                var identity = Model.Card.Identity;
                var jalneLioPaymentCode = Model.JalneLioPaymentType.JalneLioPaymentCode;

                var activationResult = ViewManager.ExecuteWithProgressBar(
                        () =>
                        {
                            try
                            {
                                return  JalneLioServiceFacade.Instance.TryActivateKeyword(identity, orderInfo, jalneLioPaymentCode);
                            }
                            catch (JalneLioException ex)
                            {
                                Log.Debug(ex);
                                return null;
                            }
                        },
                        JalneLioLocalResources.WizardKeywordActivationInProgress);

                if (activationResult == null)
					return;

				ProcessActivationResult(activationResult);
			}

			public override void Enter()
			{
			}

			public override void Exit()
			{
			}

			/// <summary>
			/// Rebuilds FreeProductsAdded from the products marked Added. Each one is added once to
			/// the first guest, with the current user as waiter. A product without a configured
			/// cooking place shows an error and is left out. It always returns true.
			/// </summary>
			public override bool Complete()
			{
				Model.FreeProductsAdded.Clear();

				var restaurantSection = Model.Order.RestaurantSection;
				foreach (var model in Model.FreeProducts.Where(p => p.Added).ToList())
				{
					try
					{
						var product = Services.Orders.GetNewProductOrderItem(Guid.NewGuid(), model.Product, restaurantSection);
						// First throws when the order has no guests.
						product.GuestId = Model.Order.Guests.First().Id;
						product.Amount = 1;
						product.Waiter = CurrentUser;
						Services.Orders.AddItem(Model.Order, product);
						Model.FreeProductsAdded.Add(product);
					}
					catch (Services.Exceptions.CookingPlaceTypeNotConfiguredException ex)
					{
						MessageBox.ShowError(ex.Message);
					}
				}

				Model.UpdateSumAfterFreeProductsAdded();
				return true;
			}

			private void ProcessActivationResult(KeywordActivationResult activationResult)
			{
				if (activationResult == null)
					throw new ArgumentNullException(nameof(activationResult));

				Log.InfoFormat("KeywordActivationResult: {0}", activationResult.Status);

				if (activationResult.Status != KeywordActivationStatus.NotValid)
				{
					var card = JalneLioServiceFacade.ConvertToJalneLioCard(activationResult.CardInfo);
					Model.InitCard(card, Model.FromUserInput);
				}

				IsActive = false;

				// Only Success shows the step. Other statuses that are not NotValid update the
				// card but leave it hidden.
				if (activationResult.Status == KeywordActivationStatus.Success)
				{
					FillFreeProducts(activationResult.PromoDishesCodes);
					IsActive = true;
				}
			}

			private void FillFreeProducts(IEnumerable<string> productCodes)
			{
				// Codes match product numbers ignoring case, and duplicate codes collapse into
				// one.
				var uniqueProductCodes = productCodes.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
				var productCandidates = Services.ServerEntities.GetAllNotDeleted<IProduct>().Where(product => uniqueProductCodes.Contains(product.Num));
				Model.SetFreeProducts(productCandidates.Where(CheckProductCanBeAdded).Select(product => new JalneLioFreeProductModel(product)));
			}

			/// <summary>
			/// Keeps products that are not deleted, have a cooking place type and are in the
			/// section menu. The menu check uses the order's price category and delivery time.
			/// </summary>
			private bool CheckProductCanBeAdded(IProduct product)
			{
				if (product == null)
					throw new ArgumentNullException(nameof(product));

				if (product.Deleted)
					return false;

				if (product.CookingPlaceType == null)
					return false;

				return Services.Products.IsIncludedInSectionMenu(product, Model.Order.RestaurantSection, Model.Order.GetPriceCategory(), deliveryDate: Model.Order.Delivery.DeliverTime);
			}
		}

		private sealed class StepPayment : StepBase
		{
			public StepPayment(IJalneLioWizardModel model)
				: base(model)
			{
			}

			public override JalneLioWizardStep StepType
			{
				get
				{
					return JalneLioWizardStep.Payment;
				}
			}

			/// <summary>
			/// Shown only when the computed maximum payment sum is above zero.
			/// </summary>
			public override void Init()
			{
				Model.UpdateMaxPaymentSum();
				Model.SetInitialSum();
				IsActive = Model.MaxPaymentSum > 0;
			}

			public override void Enter()
			{
				// The exact-sum handler is attached only while shown. Enter and Exit must stay
				// paired, or the handler is attached twice.
				Events.JalneLioWizardSetExactSum += SetExactSum;
			}

			public override void Exit()
			{
				Events.JalneLioWizardSetExactSum -= SetExactSum;
			}

			/// <summary>
			/// Checks the entered sum against the server-side maximum for this guest, then rejects
			/// a zero total on an existing payment. An inactive step passes without checks.
			/// </summary>
			public override bool Complete()
			{
				if (!IsActive)
					return true;

				var paymentSum = Model.SumNumpadState.DecimalValue;
				var orderSumAfterFreeProductsAdded = Model.OrderSumAfterFreeProductsAdded;
				var identity = Model.Card.Identity;

				var assertError = ViewManager.ExecuteWithProgressBar(
                    () =>
					{
						try
						{
							var request = new JalneLioMaxPaymentRequest
                            {
								OrderFullSum = orderSumAfterFreeProductsAdded,
								SumToPay = paymentSum,
								UserId = identity.ExternalId,
								UserIdType = identity.ExternalIdType.ToMaxPaymentRequestUserIdType()
							};
							JalneLioServiceFacade.Instance.AssertMaximumPaymentSumForUser(request);
							return null;
						}
						catch (JalneLioException ex)
						{
							Log.Debug(ex.FaultReason);
							return ex.Message;
						}
					},
                    JalneLioLocalResources.WizardAssertMaxPaymentSumInProgress);

				// The error text blocks completion. It is shown only in interactive mode.
				if (assertError != null)
				{
					if (Model.Interactive)
						ViewManager.MessageBox.ShowError(string.Format(JalneLioLocalResources.WizardMaximumPaymentSumAssertFailedFormat, assertError).Trim());

					return false;
				}

				// A sum of 0 with a total discount of 0 is refused when editing an existing
				// payment but allowed for a new one. A sum of 0 with a discount of 50 passes,
				// since the total is 50.
				if (paymentSum + Model.TotalDiscount == 0 && !Model.IsNewPayment)
				{
					if (Model.Interactive)
						ViewManager.MessageBox.ShowError(JalneLioLocalResources.WizardCanNotEditPaymentSumToZero);

					return false;
				}

				return true;
			}

			private void SetExactSum(object sender, RoutedEventArgs routedEventArgs)
			{
				Model.SetExactSum();
			}
		}
	}
}
