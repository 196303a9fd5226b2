using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using jalneLio.Pos.Contracts.Data;
using jalneLio.Pos.Contracts.Services;
using jalneLio.Service.Contracts.Front;
using log4net;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Обертка для обращения к API iiko.net.
    /// </summary>
    /// <remarks>В случае, если соединение по wcf оборвалось, метод настоятельно рекомендуется выполнить еще раз.</remarks>
    internal sealed class JalneLioCaller : IJalneLioCaller
    {
        private string ipAddresses;

        private readonly JalneLioChannelFactory channelFactory;

        /// <summary>
        /// Свойство, указывающее, были ли изменены настройки подключения iiko.net для текущей сессии работы.
        /// </summary>
        public bool SettingsChanged { get; set; }

        /// <summary>
        /// Свойство, указывающее, доступен ли POS Server для текущей сессии работы.
        /// </summary>
        /// <remarks>Устанавливается пока только в методе CheckSettingsChanged, из-за специфики его вызова.</remarks>
        public bool PosServerIsAvailable { get; set; }

        /// <summary>
        /// IP-адреса компьютера. Определяется при первом обращении к нему.
        /// </summary>
        private string IpAddresses
        {
            get 
            {
                if (ipAddresses.IsNullOrEmpty())
                {
                    ipAddresses = JalneLioCommon.GetIpAddresses();
                }

                return ipAddresses;
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(JalneLioCaller));

        public JalneLioCaller(JalneLioChannelFactory channelFactory)
        {
            if (channelFactory == null)
            {
                throw new ArgumentNullException("channelFactory");
            }

            this.channelFactory = channelFactory;
            // Starts as true so the first call through Execute pushes credentials, and the relay
            // settings if used, before any channel is opened.
            SettingsChanged = true;
        }

        /// <summary>
        /// Проверяет, были ли изменены настройки подключения iiko.net.
        /// В случае изменения настроек подготавливает для нового подключения credentials и, в случае использования POS-сервера, настройки подключения.
        /// </summary>
        public void CheckSettingsChanged()
        {
            // Runs on every Execute; once settings were applied successfully this is a cheap no-op
            // until someone sets SettingsChanged again.
            if (!SettingsChanged)
            {
                return;
            }

            Log.DebugFormat("Settings changed. Use POS server [{0}], OrganizationId [{1}], JalneLioServiceAddress [{2}]", JalneLioConfig.UsePosServer, JalneLioConfig.OrganizationId, JalneLioConfig.JalneLioServiceAddress);

            // Credentials go to the direct factory even when the relay is used, so switching
            // UsePosServer later needs no extra step.
            channelFactory.SetCredentials(JalneLioConfig.OrganizationId, JalneLioConfig.Password);

            // если используется POS сервер, шлем настройки на него
            if (JalneLioConfig.UsePosServer)
            {
                // The relay is told the version of this assembly, not of the calling application.
                var posServerVersion = AssemblyHelper.GetAssemblyVersion(Assembly.GetExecutingAssembly());
                var settings = new JalneLioPosSettings
                {
                    OrganizationId = JalneLioConfig.OrganizationId,
                    UserName = JalneLioConfig.OrganizationId,
                    Password = JalneLioConfig.Password,
                    FrontTimeout = JalneLioFrontConfig.Instance.OperationTimeout,
                    MainServerHost = JalneLioConfig.JalneLioServiceAddress,
                    RmsVersion = posServerVersion
                };

                try
                {
                    // обновление настроек на POS-сервере
                    PosServerIsAvailable = InternalExecute<IJalneLioPosConfigurationService, bool>(channelFactory.GetNewPosConfigurationChannel,
                                                           client =>
                                                               {
                                                                   // Any exception other than the three caught below
                                                                   // leaves PosServerIsAvailable unchanged and still
                                                                   // skips the reset of SettingsChanged.
                                                                   client.UpdateSettings(settings);
                                                                   return true;
                                                               }
                    );
                }
                catch(JalneLioConfigurationException)
                {
                    PosServerIsAvailable = false;
                    throw;
                }
                catch (CommunicationException)
                {
                    PosServerIsAvailable = false;

                    throw;
                }
                catch (TimeoutException)
                {
                    PosServerIsAvailable = false;

                    throw;
                }
            }

            // Reached only when the relay update succeeded or no relay is used; after a failure
            // the next Execute retries the whole settings push.
            SettingsChanged = false;
        }

        // обертка без возвращаемого значения 
        /// <summary>
        /// Выполняет последовательность действий с типизированными исключениями и без возвращаемого значения.
        /// </summary>
        /// <param name="action">Выполняемое действие.</param>
        /// <exception cref="Brarovo.CashServer.PaymentSystem.jalneLio.JalneLioException">В случае ошибки обращения к iiko.net (неправильные настройки, ошибка протокола и т. д.).</exception>
        public void ExecuteAction(Action<IJalneLioService> action)
        {
            // Passes executeTransacted as false, so the plain operation timeout applies and no
            // headers are added.
            Execute(posService =>
                        {
                            action(posService);
                            return true;
                        }, false);
        }

        // обертка без возвращаемого значения
        /// <summary>
        /// Выполняет последовательность действий с типизированными исключениями и без возвращаемого значения. 
        /// Добавляет в запрос дополнительную информацию.
        /// Формат имени: OrderNumber, значения строковые. 
        /// </summary>
        /// <param name="action">Выполняемое действие.</param>
        /// <param name="requestAdditionalInformation">
        /// Дополнительная информация для добавления.
        /// </param>
        /// <exception cref="Brarovo.CashServer.PaymentSystem.jalneLio.JalneLioException">В случае ошибки обращения к iiko.net (неправильные настройки, ошибка протокола и т. д.).</exception>
        public void ExecuteAction(Action<IJalneLioService> action, [NotNull] RequestAdditionalInformation requestAdditionalInformation)
        {
            Execute(posService=>
                        {
                            action(posService);
                            return true;
                        }, requestAdditionalInformation);
        }

        public T Execute<T>(Func<IJalneLioService, T> func, [NotNull] RequestAdditionalInformation requestAdditionalInformation)
        {
            return Execute(func, false, requestAdditionalInformation);
        }

        /// <summary>
        /// Выполняет последовательность действий с типизированными исключениями.
        /// </summary>
        /// <typeparam name="T">Тип возвращаемого значения.</typeparam>
        /// <param name="func">Выполняемое действие.</param>
        /// <param name="executeTransacted">executeTransacted</param>
        /// <param name="requestAdditionalInformation">
        /// Дополнительная информация для добавления.
        /// Формат имени: OrderNumber, значения строковые.
        /// Необязательный параметр.
        /// </param>
        /// <returns>Результат выполнения команды.</returns>
        /// <exception cref="Brarovo.CashServer.PaymentSystem.jalneLio.JalneLioException">В случае ошибки обращения к iiko.net (неправильные настройки, ошибка протокола и т. д.).</exception>
        public T Execute<T>(Func<IJalneLioService, T> func, bool executeTransacted = false, RequestAdditionalInformation requestAdditionalInformation = null)
        {
            try
            {
                // Failures while pushing settings are wrapped below exactly like failures of the
                // call itself.
                CheckSettingsChanged();
                // В случае callback'ов используем таймаут не менее 20 секунд.
                var operationTimeout = executeTransacted
                    ? TimeSpan.FromSeconds(Math.Max(JalneLioFrontConfig.Instance.OperationTimeoutSeconds, 20))
                    : JalneLioFrontConfig.Instance.OperationTimeout;

                return InternalExecute(()=> channelFactory.GetNewJalneLioServiceChannel(operationTimeout), func, requestAdditionalInformation);
            }
            catch (Exception exc)
            {
                // Обработка обычных не перехваченных исключений
                ErrorDescription errorDescription = exc.WrapJalneLioException();
                Log.Error(String.Format(Brarovo.Front.Localization.Resources.JalneLioLocalResources.ServiceFailedErrorTemplate, errorDescription.ErrorForLog), exc);

                // With no user-facing text the original exception is rethrown unchanged, keeping
                // its type and stack trace.
                if (errorDescription.ErrorForUser == null)
                {
                    throw;
                }
                
                Log.DebugFormat("Callback failed with message \"{0}\"", errorDescription.ErrorForUser);

                // The fault reason is copied so callers can tell protocol faults apart from local
                // errors.
                throw new JalneLioException(errorDescription.ErrorForUser) { FaultReason = errorDescription.FaultReason };
            }
        }

        /// <summary>
        /// Выполняет последовательность действий без типизированных исключений.
        /// Предназначена для извлечения общего кода.
        /// </summary>
        /// <typeparam name="TService">
        /// Тип сервиса, с которым решается задача.
        /// Является методом, а не классом для реализации ковариантности.
        /// </typeparam>
        /// <typeparam name="TResult">
        /// Тип результата.
        /// Является методом, а не классом для реализации ковариантности.
        /// </typeparam>
        /// <returns></returns>
        internal TResult InternalExecute<TService, TResult>(Func<TService> channelEvaluator,
                                  Func<TService, TResult> func,
                                  RequestAdditionalInformation requestAdditionalInformation = null)
        {
            // The first measured interval includes channel creation and Open, since
            // channelEvaluator returns an opened channel.
            var stopwatch = Stopwatch.StartNew();
            var jalneLioClient = channelEvaluator();
            // Every service contract passed here must come from a WCF channel factory, otherwise
            // this cast throws before the try block and nothing aborts the channel.
            var channel = (IChannel) jalneLioClient;
            bool closed = false;
            long createAndOpenChannel = 0;
            long call = 0;
            long close = 0;
            long abort = 0;

            // Создание заголовков может и быть длительным. Не тратим время зря.
            // Сами заголовки будут созданы ниже.
            using (requestAdditionalInformation != null
                ? new OperationContextScope((IContextChannel) channel)
                : null)
            {
                try
                {
                    // Создание заголовков.
                    if (requestAdditionalInformation != null)
                    {
                        // Удаленный компьютер
                        MessageHeader computerMessageHeader = MessageHeader.CreateHeader(
                            "ComputerName",
                            "iiko",
                            Environment.MachineName);

                        // IP-адреса компьютера. Кэшируются в методе. 
                        MessageHeader ipAddressMessageHeader = MessageHeader.CreateHeader(
                            "IpAddresses",
                            "iiko",
                            IpAddresses);

                        // Номер заказа, для которого пытается использовать карту бонусной системы пользователь
                        MessageHeader orderNumberMessageHeader = MessageHeader.CreateHeader(
                            "OrderNumber",
                            "iiko",
                            requestAdditionalInformation.OrderNumber);

                        // OperationContext.Current refers to the scope created above, so the
                        // headers apply only to calls made inside it on this channel.
                        OperationContext.Current.OutgoingMessageHeaders.Add(computerMessageHeader);
                        OperationContext.Current.OutgoingMessageHeaders.Add(ipAddressMessageHeader);
                        OperationContext.Current.OutgoingMessageHeaders.Add(orderNumberMessageHeader);
                    }

                    createAndOpenChannel = stopwatch.ElapsedMilliseconds;
                    stopwatch.Restart();

                    TResult result = func(jalneLioClient);

                    call = stopwatch.ElapsedMilliseconds;
                    stopwatch.Restart();

                    // Close on a faulted channel would throw, so faulted channels are left for the
                    // Abort in finally.
                    if (channel.State != CommunicationState.Faulted)
                    {
                        channel.Close();
                        closed = true;
                    }

                    close = stopwatch.ElapsedMilliseconds;

                    return result;
                }
                finally
                {
                    // Covers both a faulted channel and any exception from the headers, the call
                    // or Close, so the channel is never left open.
                    if (!closed)
                    {
                        channel.Abort();
                        abort = stopwatch.ElapsedMilliseconds;
                    }

                    // All four timings are logged even on failure; phases not reached stay 0.
                    Log.Debug(string.Format("Create and open channel: {0} Call: {1} Close: {2} Abort: {3}" /* May not be translated */, createAndOpenChannel, call, close, abort));
                }
            }
        }
    }
}
