using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Brarovo.CashServer.PaymentSystem.jalneLio.Discounts;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.Common.Ui;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput;
using JalneLioUserPhoto = jalneLio.Service.Contracts.Front.Data.JalneLioUserPhoto;
using JalneLioOrderInfo = jalneLio.Service.Contracts.Front.Data.JalneLioOrderInfo;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface
{
    /// <summary>
    /// The wizard moves through the JalneLioWizardStep values in the order they are declared. It
    /// holds an order builder and image data, so it must be disposed when the payment ends.
    /// </summary>
    public interface IJalneLioWizardModel : IDisposable
    {
        /// <summary>
        /// Интерактивен ли платёж
        /// </summary>
        bool Interactive { get; }

        /// <summary>
        /// Активна ли кнопка "Назад"
        /// Если false, то кнопка будет недоступна на любом шаге
        /// </summary>
        bool IsBackEnabled { get; set; }

        /// <summary>
        /// Текущий шаг
        /// </summary>
        JalneLioWizardStep CurrentStep { get; set; }

        /// <summary>
        /// Завершить платёж можно
        /// </summary>
        bool CanGoFinish { get; set; }

        /// <summary>
        /// Платёж завершён
        /// </summary>
        bool Completed { get; }
        /// <summary>
        /// Завершить платёж
        /// </summary>
        void Complete();

        /// <summary>
        /// Построитель заказа
        /// Если оплата не существует, то построитель создаст новую оплату в заказе.
        /// Если оплата существует, то построитель заполняет параметры существующей оплаты.
        /// </summary>
        IDeliveryOrderBuilder Order { get; }

        /// <summary>
        /// Новая ли это оплата
        /// Если false, то это оплата, которая уже есть в системе
        /// </summary>
        bool IsNewPayment { get; }

        /// <summary>
        /// Подсчёт результата выполнения платежа
        /// Вызывается после выполнения платежа, когда нажата кнопка подтверждения платежа
        /// </summary>
        /// <returns></returns>
        JalneLioWizardResult CalculateWizardResult();

        /// <summary>
        /// Метод возвращает информацию о заказе, для отправки на сервер в jalneLio
        /// </summary>
        /// <returns>Информация о заказе</returns>
        JalneLioOrderInfo GetOrderInfo();

        /// <summary>
        /// Тип оплаты
        /// </summary>
        NonCashPaymentType JalneLioPaymentType { get; }

        /// <summary>
        /// Тип поиска, который устанавливается в момент, когда пользователь пытается авторизоваться в программе.
        /// Значение не предназначено для установки или возвращения клиенту.
        /// </summary>
        UserSearchType UserSearchType { get; }

        /// <summary>
        /// Состояние NumPad-а для ввода номера карты
        /// </summary>
        IDigitStringValueInputModel CardNumberNumpadState { get; }

        /// <summary>
        /// Состояние NumPad-а для ввода штрих-кода
        /// </summary>
        IDigitStringValueInputModel BarcodeNumpadState { get; }

        /// <summary>
        /// Информация о введенной карте
        /// </summary>
        JalneLioCard Card { get; }

        /// <summary>
        /// Информация о персоне, введенной во время сеанса
        /// </summary>
        JalneLioCardIdentity Identity { get; }

        /// <summary>
        /// Введён ли идентификатор вручную
        /// </summary>
        bool FromUserInput { get; set; }

        /// <summary>
        /// Имя клиента, которое тот установил в мобильном приложении
        /// </summary>
        string ClientFullName { get; }

        /// <summary>
        /// Фотография пользователя, установлена в мобильном приложении
        /// </summary>
        BitmapImage Photo { get; }

        /// <summary>
        /// Сообщение об ошибке фотографии
        /// </summary>
        string PhotoErrorMessage { get; }

        /// <summary>
        /// Очистить параметры карты
        /// </summary>
        void ClearCard();
        /// <summary>
        /// Задать параметры карты
        /// </summary>
        /// <param name="card">Карта</param>
        /// <param name="fromUserInput">Введена ли она пользователем вручную</param>
        void InitCard(JalneLioCard card, bool fromUserInput);
        /// <summary>
        /// Задать фотографию пользователя
        /// </summary>
        /// <param name="jalneLioUserPhoto">Полученная информация о фотографии</param>
        void SetPhoto(JalneLioUserPhoto jalneLioUserPhoto);
        /// <summary>
        /// Задать сообщение об ошибке фотографии
        /// </summary>
        /// <param name="photoErrorMessage">Сообщение об ошибке</param>
        void SetPhotoError(string photoErrorMessage);

        /// <summary>
        /// Телефон
        /// </summary>
        string Phone { get; }

        /// <summary>
        /// Получить номер карты или штриход
        /// </summary>
        /// <returns>Номер карты или штрих-код</returns>
        string GetCardNumberOrBarcode();

        /// <summary>
        /// Список бесплатных товаров, получаемых по марккетинговой акции
        /// </summary>
        IList<IJalneLioFreeProductModel> FreeProducts { get; }

        /// <summary>
        /// Добавленные в заказ бесплатные товары за маркетинговые акции
        /// </summary>
        IList<IProductOrderItemBuilder> FreeProductsAdded { get; }

        /// <summary>
        /// Задать список бесплатных товаров, получаемых по марккетинговой акции
        /// </summary>
        /// <param name="products">Список бесплатных товаров</param>
        void SetFreeProducts(IEnumerable<Models.JalneLioFreeProductModel> products);

        /// <summary>
        /// Обновить итоговую сумму заказа с бесплатными товарами.
        /// Это метод можно вызывать пока идёт создание ордера.
        /// Метод используется только на начальном этапе в JalneLioAcquirer
        /// </summary>
        void UpdateSumAfterFreeProductsAdded();

        /// <summary>
        /// Исключить из заказа товары из списка бесплатных, которые были добавлены
        /// </summary>
        void ExcludeFreeProductsAdded();
        /// <summary>
        /// Список активных маркетинговых акций, которые могут применяться на скидках
        /// </summary>
        IList<DiscountMarketingCampaign> DiscountMarketingCampaigns { get; }
        /// <summary>
        /// Задать список активных маркетинговых акций, которые могут применяться на скидках
        /// </summary>
        /// <param name="discountMarketingCampaigns">Список маркетинговых акций</param>
        void SetDiscountMarketingCampaigns(IEnumerable<DiscountMarketingCampaign> discountMarketingCampaigns);

        /// <summary>
        /// Список скидок и их сумм, для которых выбран вариант применения (не равен 0).
        /// Number - это DiscountCampaignsListItem.Id
        /// </summary>
        Dictionary<Guid, DiscountSumAndAmount> DiscountSums { get; set; }

        /// <summary>
        /// Итоговая сумма заказа с бесплатными товарами
        /// </summary>
        decimal OrderSumAfterFreeProductsAdded { get; }

        /// <summary>
        /// Итоговая сумма скидки
        /// </summary>
        decimal TotalDiscount { get; }

        /// <summary>
        /// Итоговая сумма заказа с бесплатными товарами и скидками
        /// </summary>
        decimal OrderSumAfterDiscount { get; }


        /// <summary>
        /// Обновить максимальную сумму оплаты
        /// </summary>
        void UpdateMaxPaymentSum();
        /// <summary>
        /// Максимальная сумма оплаты
        /// </summary>
        decimal MaxPaymentSum { get; }

        /// <summary>
        /// Состояние NumPad-а для ввода суммы
        /// </summary>
        IMoneyValueInputModel SumNumpadState { get; }

        /// <summary>
        /// Задать начальную сумму ввода до шага оплаты.
        /// Если начальная сумма равна 0, то SumNumpadState.DoubleValue тоже 0. Это значит, что пользователь не вводил сумму или она была введена нулевой.
        /// До оплаты, когда отображается текст "переход на шаг оплаты", сумма в строке ввода равна 0. Это потому, что сработало событие пересчёта суммы.
        /// Поэтому, начальная сумма задаётся здесь, при дополнительной проверке.
        /// </summary>
        void SetInitialSum();
        /// <summary>
        /// Ответной оплатой с braratroCard, ввести точно требуемую по заказу сумму.
        /// Может быть, 500 рублей пополнения, а фактическая оплата по базе за заказ составит 515 рублей.
        /// </summary>
        void SetExactSum();
    }

    /// <summary>
    /// The order of declaration is the order of the steps; UI code may rely on comparing these
    /// values.
    /// </summary>
    public enum JalneLioWizardStep
    {
        Authorization,
        /// <summary>
        /// Free products come before discounts, so any discount is computed on the sum after free
        /// products are added.
        /// </summary>
        MarketingCampaignFreeProducts,
        MarketingCampaignDiscounts,
        /// <summary>
        /// The payment step uses MaxPaymentSum and SumNumpadState, so these must be updated before
        /// this step is entered.
        /// </summary>
        Payment
    }
}
