using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.View;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Localization.Resources;
using Brarovo.Front.Main.MVC.States;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.States
{
	/// <summary>
	/// Окно с информацией о пользователе (имя, фото)
	/// </summary>
	/// <remarks>
	///	Если у пользователя есть фото (userData.HasPhoto), 
	///	то будет сделан запрос к сервису jalneLio, чтобы получить фото пользователя
	/// </remarks>
	internal sealed class JalneLioUserInfoState : PopupState<bool>
	{
		/// <summary>
		/// true если должны показывать и обрабатывать кнопку ОК. false если не показывать и не обрабатывать кнопку ОК.
		/// </summary>
		private readonly bool yesNoWindow;
		
		/// <summary>
		/// Отображаемое описание
		/// </summary>
		private readonly string description;

		/// <summary>
		/// Карта пользователя, по которой будет показываться окно
		/// </summary>
		private readonly JalneLioCard userCard;
		
		private CancellationTokenSource cancelTokenSource;

		/// <summary>
		/// Создает состояние экрана, а так же отражает в качестве его свойства, нужно ли использовать подтверждение
		/// </summary>
		/// <param name="userCard">Карта пользователя</param>
		/// <param name="description">Отображаемое описание</param>
		/// <param name="yesNoWindow">Отображать кнопку подтверждения или нет</param>
		public JalneLioUserInfoState(JalneLioCard userCard, string description, bool yesNoWindow)
		{
			if (userCard == null) throw new ArgumentNullException("userCard");
			this.yesNoWindow = yesNoWindow;
			this.description = description;
			this.userCard = userCard;
		}

		public override Brarovo.Front.Common.Ui.MvcFramework.View Enter(IPopup popup)
		{
			var model = new JalneLioUserInfoModel(userCard.UserData, userCard.DiscountMarketingCampaigns)
			{
				Description = description,
			};
			// Without user data or a photo flag no request is made, and the error message is shown
			// instead.
			if (userCard.UserData != null && userCard.UserData.HasPhoto)
			{
				StartGetUserPhotoTask(model);
			}
			else
			{
				model.ErrorMessage = JalneLioLocalResources.UserPhotoNotSet;
			}
			
			if (yesNoWindow)
			{
				model.CancelButtonText = CommonUILocalResources.NO;
				model.OkButtonVisible = true;
			}
			else
			{
				model.CancelButtonText = CommonUILocalResources.Close;
				model.OkButtonVisible = false;
			}
			return GetView<JalneLioUserInfoView>(model);
		}

		protected override bool ConvertResult(object result)
		{
			// Cancels the pending photo request so it cannot update a closed window.
			if (cancelTokenSource != null) cancelTokenSource.Cancel();
			return IsDialogResultOk(result);
		}

		private void StartGetUserPhotoTask(JalneLioUserInfoModel model)
		{
			cancelTokenSource = new CancellationTokenSource();
			var getPhotoTask = JalneLioServiceFacade.Instance.GetUserPhotoTask(userCard.Identity, cancelTokenSource.Token);
			// The photo is applied on the UI thread and only when the request succeeds; cancelling
			// the token skips it.
			var setPhotoTask = getPhotoTask.ContinueWith(t => model.SetPhoto(t.Result), cancelTokenSource.Token,
				TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
			
			// Failures of both the request and the photo update go to the same handler; these
			// continuations use CancellationToken.None so they still run after a cancel.
			getPhotoTask.ContinueWith(t => GetUserPhotoTaskErrorHandler(t, model), CancellationToken.None,
				TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
			setPhotoTask.ContinueWith(t => GetUserPhotoTaskErrorHandler(t, model), CancellationToken.None,
				TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private void GetUserPhotoTaskErrorHandler(Task task, JalneLioUserInfoModel model)
		{
			var ex = task.Exception;
			// Errors that arrive after the window closes are ignored rather than logged.
			if (cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
			{
				return;
			}
			Log.Error("Error on GetUserPhoto", ex);
			model.ErrorMessage = JalneLioLocalResources.ErrorWhileGettingPhoto;
		}
	}
}
