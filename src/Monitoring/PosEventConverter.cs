namespace Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Brarovo.Framework.Common;

    using global::jalneLio.Service.Contracts.Front.Data;

    /// <summary>
    /// Класс для конвертации позиционных событий из внутреннего представления 
    /// в DTO, которое можно отправлять на верхний уровень
    /// </summary>
    /// <remarks>
    /// Модель:
    /// Id
    /// ID уникальный в рамках одного PosEvent
    /// 
    /// PosEvent
    /// 1. На всякое действие, которое меняет состояние СПС, сохраняем одно событие.
    /// Метод вызвали - таймаут/исключение - сохранили событие.
    /// Получили - разобрались успешно - сохранили членов; не разобрались - обработали ошибку.
    /// 
    /// 2. На один запрос может быть из хранения много однотипных PosEvent-ов. т.е. потенциально можем получить события по организационной 
    /// единице, которые прошли по разным СПС. (Например Refund - много итералов, терминал отвалился - перешли на рамку)
    /// </remarks>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    internal static class PosEventConverter
    {
        #region Constants and Fields

        /// <summary>
        /// Версия операционной системы, под которой запущена Front.Net
        /// </summary>
        private static readonly string osVersion;

        /// <summary>
        /// Тип операционной системы.
        /// </summary>
        private static readonly string osType;

        /// <summary>
        /// Upper bound on StackInfo length in characters, with the trim notice included, so a
        /// stored trace never exceeds it.
        /// </summary>
        private const int MaxSize = 2000;
        
        /// <summary>
        /// Appended in place of the cut tail so that readers can see the trace was shortened.
        /// </summary>
        private static readonly string TrimMsg;
        
        /// <summary>
        /// Environment.StackTrace begins with the frame of its own getter; this prefix is stripped
        /// so the trace starts at the real caller.
        /// </summary>
        private static readonly string RedundantStartText;

        #endregion

        #region Constructors and Destructors

        static PosEventConverter()
        {
            // Built once in the static constructor because it embeds MaxSize.
            TrimMsg = $"<StackTrace was trimmed to {MaxSize} characters to fit nvchar's maximum length.>";
            RedundantStartText = "System.Environment.get_StackTrace()" + Environment.NewLine;
            osVersion = Environment.OSVersion.Version.ToString();
            // Reports the OS bitness only, not the bitness of the process.
            osType = Environment.Is64BitOperatingSystem ? "x64 Windows" : "x86 Windows";
        }

        #endregion

        #region Methods

        /// <summary>
        /// Сформировать событие об удачном завершении операции
        /// </summary>
        /// <param name="eventType">
        /// Тип события позиционного устройства оплаты.
        /// </param>
        /// <param name="additionalData">
        /// Дополнительные данные для создания события. Например, для оплаты это был бы информационный объект об оплате.
        /// </param>
        /// <param name="callerName">
        /// Имя вызывающего события метода.
        /// </param>
        /// <param name="operationStartTime">
        /// When the operation was started.
        /// </param>
        /// <param name="organizationId">
        /// The braratro Id of the organization for which action is performed.
        /// </param>
        /// <returns>
        /// Сгенерированное событие.
        /// </returns>
        public static StoredPosEvent BuildEvent(
            PosEventType eventType,
            object additionalData,
            string callerName,
            DateTime operationStartTime,
            string organizationId)
        {
            return BuildCommonEvent(eventType, additionalData, callerName, operationStartTime, organizationId);
        }

        /// <summary>
        /// Build an event reporting error.
        /// </summary>
        /// <param name="eventType">
        /// The type of the posEvent.
        /// </param>
        /// <param name="additionalData">
        /// Any additional data.
        /// </param>
        /// <param name="callerName">
        /// The name of the invoking method.
        /// </param>
        /// <param name="operationStartTime">
        /// When the operation was started.
        /// </param>
        /// <param name="organizationId">
        /// The braratro Id of the organization for which action is performed.
        /// </param>
        /// <param name="exception">
        /// The captured exception.
        /// </param>
        /// <returns>
        /// The builded error event.
        /// </returns>
        public static StoredPosEvent BuildErrorEvent(
            PosEventType eventType, 
            object additionalData, 
            string callerName, 
            DateTime operationStartTime, 
            string organizationId,
            Exception exception)
        {
            // The error event shares every common field with a success event, so both stay
            // comparable when uploaded.
            var evt = BuildCommonEvent(eventType, additionalData, callerName, operationStartTime, organizationId);

            // основная часть события - без отличий
            evt.EventType += "Err";     // конкретный тип ошибки
            
            // The fault reason comes from the wrapped exception, while Message below keeps the
            // original exception text.
            var error = exception.WrapJalneLioException();

            evt.ErrorCode = (int)error.FaultReason; // код ошибки
            evt.Message = exception.Message;    // описание ошибки

            // The stack is taken here, at event build time, not from the exception, so it shows
            // where the error was reported.
            var rawStackInfo = Environment.StackTrace.After(RedundantStartText);

            // Traces shorter than MaxSize are kept whole. Otherwise the text is cut to MaxSize
            // minus the notice length and the notice is appended, so the result is exactly MaxSize
            // long.
            evt.StackInfo = rawStackInfo.Length < MaxSize 
                               ? rawStackInfo 
                               : rawStackInfo.Remove(MaxSize - TrimMsg.Length) + TrimMsg;
            return evt;
        }

        /// <summary>
        /// Метод генерации полей, относящихся к любому событию
        /// </summary>
        /// <param name="eventType">
        /// тип события
        /// </param>
        /// <param name="additionalData">
        /// объект для извлечения информации о позиции
        /// </param>
        /// <param name="callerName">
        /// имя вызывателя события
        /// </param>
        /// <param name="operationStartTime">
        /// The operation start time.
        /// </param>
        /// <param name="organizationId">
        /// The braratro Id of the organization for which action is performed.
        /// </param>
        /// <returns>
        /// Собранные поля события.
        /// </returns>
        private static StoredPosEvent BuildCommonEvent(
            PosEventType eventType, 
            object additionalData, 
            string callerName,
            DateTime operationStartTime,
            string organizationId)
        {
            // Duration is measured up to the moment the event is built, so events must be built
            // right after the operation ends. It uses local time, so operationStartTime is
            // expected to be DateTime.Now as well.
            var evt = new StoredPosEvent
                          {
                              // общее
                              Id = Guid.NewGuid(), // ID уникальный в рамках одного события
                              EventType = eventType.ToString(), // Тип события
                              DateTime = operationStartTime, // Точка возникновения события (начало операции)
                              Duration = (long)(DateTime.Now - operationStartTime).TotalMilliseconds,
                              EventSource = "cashbox", // Модуль-источник события
                              CashVersion = "braratro", // Версия модуля-источника
                              SourceMethodName = callerName, // имя метода вызвавшего генерацию события
                              OsVersion = osVersion, // версия ОС
                              OsType = osType, // Тип ОС
                              ExternalId = organizationId // ID в braratroCard (бывший RMS Folder)
                          };

            // атрибуты, конкретизирующие загружаемое оборудование, для которого формируем событие
            switch (eventType)
            {
                // additionalData must match the event type: the cast throws InvalidCastException
                // for a wrong type and NullReferenceException for null.
                case PosEventType.Refund:
                    {
                        var details = (JalneLioRequestInfo)additionalData; 
                        evt.OrderId = details.OrderId;    // Уникальный код заказа, по которому проходит транзакция.

                        SetPaymentType(evt, details);
                        break;
                    }

                case PosEventType.Pay:
                    {
                        var details = (JalneLioRequestInfo)additionalData; 
                        evt.OrderId = details.OrderId;    // Уникальный код заказа, по которому проходит транзакция.

                        SetPaymentType(evt, details);
                        break;
                    }

                case PosEventType.Reset:
                    {
                        var details = (JalneLioAbortRequestInfo)additionalData; // конкретизированный объект информации об операции
                        evt.OrderId = details.OrderId;    // Уникальный код заказа, по которому проходит транзакция
                        break;
                    }

                // A Checkin whose id type is not listed leaves EventScope null, which the nullable
                // column accepts.
                case PosEventType.Checkin:
                    {
                        var details = (JalneLioRequestInfo)additionalData;           // конкретизированный объект информации об операции
                        evt.OrderId  = details.OrderId;    // Уникальный код заказа, по которому проходит транзакция.
                        switch (details.CardExternalIdType)
                        {
                            case JalneLioExternalIdType.Barcode8:
                                evt.EventScope = "rpk"; break;

                            case JalneLioExternalIdType.Card:
                            case JalneLioExternalIdType.Magnetic:
                                evt.EventScope = "card"; break;
                            case JalneLioExternalIdType.PhoneNumber:
                                evt.EventScope = "phone"; break;
                            case JalneLioExternalIdType.UID:
                                evt.EventScope = "id"; break;
                        }

                        break;
                    }

                case PosEventType.Update:
                    {
                        var details = (JalneLioOrderInfo)additionalData; // конкретизированный объект информации об операции
                        evt.OrderId = details.OrderId;
                        break;
                    }

                case PosEventType.Precheque:
                {
                        // For Precheque the order id arrives as a boxed Guid rather than as an
                        // info object, so null or another type makes the unboxing throw.
                        var details = (Guid)additionalData; // конкретизированный объект информации об операции
                        evt.OrderId = details.ToString();    // Уникальный код заказа по которому проходит транзакция
                    break;
                }

                case PosEventType.Close:
                    {
                        var details = (JalneLioOrderInfo)additionalData; // конкретизированный объект информации об операции 
                        evt.OrderId = details.OrderId;    // Уникальный код заказа по которому проходит транзакция
                        break;
                    }

                // Any event type without a case here can never be built, so new PosEventType
                // values need a case added.
                default:
                    throw new ArgumentOutOfRangeException(nameof(eventType), eventType.ToString());
            }

            return evt;
        }

        /// <summary>
        /// Set the payment type info for the event.
        /// </summary>
        /// <param name="posEvent">
        /// The event to set payment type info to.
        /// </param>
        /// <param name="requestInfo">
        /// The request info object.
        /// </param>
        private static void SetPaymentType(StoredPosEvent posEvent, JalneLioRequestInfo requestInfo)
        {
            // An empty or whitespace payment type code counts as a bonus payment; any other code
            // counts as a payment card.
            posEvent.EventScope = string.IsNullOrWhiteSpace(requestInfo.PaymentTypeCode) ? "bonus" : "paymentcard";
        }

        /// <summary>
        /// Convert the given storedPosEvent to the PosEvent DTO structure
        /// </summary>
        /// <param name="posEvent">The posEvent to convert.</param>
        /// <returns>The PosEvent DTO object.</returns>
        public static PosEvent ConvertToDto(StoredPosEvent posEvent)
        {
            // The stored time was recorded in local time and is converted to UTC.
            return new PosEvent
                       {
                           EventType = posEvent.EventType,
                           EventScope = posEvent.EventScope,
                           EventSource = posEvent.EventSource,
                           TimeStamp = posEvent.DateTime.ToUniversalTime(),
                           Duration = posEvent.Duration,
                           SourceMethodName = posEvent.SourceMethodName,
                           OsType = posEvent.OsType,
                           OsVersion = posEvent.OsVersion,
                           CashVersion = posEvent.CashVersion,
                           OrderId = posEvent.OrderId,
                           ExternalId = posEvent.ExternalId,
                           ErrorCode = posEvent.ErrorCode,
                           StackInfo = posEvent.StackInfo,
                           Message = posEvent.Message
                       };
        }
        #endregion
    }
}
