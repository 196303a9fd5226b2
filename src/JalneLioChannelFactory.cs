using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using jalneLio.Pos.Contracts.Services;
using jalneLio.Service.Contracts.Front;
using log4net;
using Brarovo.CashServer.Services;
using Brarovo.Framework.Localization;
using Brarovo.Framework.WcfCommon.Internationalization;
using Brarovo.Framework.Common;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Фабрика каналов wcf сервиса
    /// </summary>
    internal sealed class JalneLioChannelFactory : IDisposable
    {
        private readonly ILog Log = LogManager.GetLogger(typeof(JalneLioChannelFactory));

        /// <summary>
        /// Recursive locking lets code holding the write lock also take the read lock on the same
        /// thread.
        /// </summary>
        private readonly ReaderWriterLockSlim channelFactoryAccessSyncObj = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Фабрика канала wcf сервиса прямого соединения с iiko.net
        /// </summary>
        private ChannelFactory<IJalneLioService> directConnectionChannelFactory;
        
        /// <summary>
        /// Фабрика канала wcf сервиса IIkonetService на POS-сервере
        /// </summary>
        private readonly ChannelFactory<IJalneLioService> posServerChannelFactory;

        /// <summary>
        /// Фабрика канала wcf сервиса IikonetConfigurationService на POS-сервере
        /// </summary>
        private readonly ChannelFactory<IJalneLioPosConfigurationService> posServerConfigurationServiceFactory;

        /// <summary>
        /// Конструктор класса фабрики каналов wcf сервиса
        /// </summary>
        public JalneLioChannelFactory()
        {
            var internationalizationBehavior = new InternationalizationBehavior(Localizer.Culture.Name);
            // The endpoint names refer to entries in the application configuration; a missing
            // entry throws here and the factory cannot be built.
            directConnectionChannelFactory = new ChannelFactory<IJalneLioService>("WSHttpBinding_IJalneLioService_Secured");
            directConnectionChannelFactory.Endpoint.Behaviors.Add(internationalizationBehavior);
            // The factory is still in Created state, so credentials are set in place without
            // recreating it.
            SetCredentialsToChannelFactory(ref directConnectionChannelFactory, JalneLioConfig.OrganizationId, JalneLioConfig.Password);
            directConnectionChannelFactory.Open();

            posServerChannelFactory = new ChannelFactory<IJalneLioService>("PosJalneLioServiceEndpoint");
            posServerChannelFactory.Endpoint.Behaviors.Add(internationalizationBehavior);
            posServerChannelFactory.Open();
            
            posServerConfigurationServiceFactory = new ChannelFactory<IJalneLioPosConfigurationService>("PosJalneLioConfigurationServiceEndpoint");
            // No localization behavior is added to the configuration factory, unlike the two
            // service factories.
            posServerConfigurationServiceFactory.Open();
        }

        /// <summary>
        /// Закрыть фабрику каналов безопасно
        /// </summary>
        /// <param name="factory">фабрика каналов</param>
        private void CloseChannelFactorySafe(ChannelFactory factory)
        {
            // Faulted factories are aborted and already closed ones skipped; Close would only throw
            // for them.
            if (factory == null || factory.State != CommunicationState.Opened)
            {
                if (factory?.State == CommunicationState.Faulted)
                {
                    factory.Abort();
                }
                return;
            }

            try
            {
                factory.Close();
            }
            catch (CommunicationObjectFaultedException fault)
            {
                Log.DebugFormat("Channel factory in fault state: {0}", fault.Message);
                // Никаких действий выполнять не требуется
            }
        }
        
        /// <summary>
        /// Высвобождает неуправляемые ресурсы
        /// </summary>
        public void Dispose()
        {
            CloseChannelFactorySafe(directConnectionChannelFactory);
            CloseChannelFactorySafe(posServerChannelFactory);
            CloseChannelFactorySafe(posServerConfigurationServiceFactory);
        }

        /// <summary>
        /// Установить учетные данные в фабрику каналов
        /// </summary>
        /// <param name="user">
        /// Логин
        /// </param>
        /// <param name="password">
        /// Пароль
        /// </param>
        public void SetCredentials(string user, string password)
        {
            // The write lock keeps channel creation from using the direct factory while it is
            // closed and replaced.
            using (channelFactoryAccessSyncObj.GetWriteLock())
            {
                SetCredentialsToChannelFactory(ref directConnectionChannelFactory, user, password);
            }
        }
        
        /// <summary>
        /// Задать логин и пароль для указанной фабрики каналов 
        /// </summary>
        private static void SetCredentialsToChannelFactory<T>(ref ChannelFactory<T> channelFactory,
            string user,
            string password)
        {
            // Credentials are settable only on a factory that exposes them; otherwise nothing
            // changes.
            if (channelFactory.Credentials == null)
            {
                return;
            }

            // Once a factory has been opened its credentials are frozen, so it must be closed and
            // rebuilt from the same endpoint.
            bool needsRebuild = channelFactory.State != CommunicationState.Created;
            if (needsRebuild)
            {
                if (channelFactory.State.In(CommunicationState.Opened, CommunicationState.Opening))
                {
                    channelFactory.Close();
                }
                if (channelFactory.State == CommunicationState.Faulted)
                {
                    channelFactory.Abort();
                }

                // The new factory reuses the old endpoint, keeping its behaviors such as
                // localization.
                channelFactory = new ChannelFactory<T>(channelFactory.Endpoint);
            }

            var credentials = channelFactory.Credentials;

            if (credentials != null)
            {
                credentials.UserName.UserName = user;
                credentials.UserName.Password = password;
            }

            if (needsRebuild)
            {
                // Only rebuilt factories are reopened; a factory still in Created state is left
                // for its owner to open.
                channelFactory.Open();
            }
        }
        
        /// <summary>
        /// Создать новый канал из указанной фабрики
        /// </summary>
        private static TChannel CreateAndOpenChannel<TChannel>(ChannelFactory<TChannel> factory, EndpointAddress endpoint, 
            TimeSpan? timeout)
        {
            TChannel result;

            try
            {
                // An invalid address or binding pairing surfaces as ArgumentException and is
                // turned into a configuration error.
                result = factory.CreateChannel(endpoint);
            }
            catch (ArgumentException e)
            {
                throw new JalneLioConfigurationException(e.Message, e);
            }
            
            // With null the timeout from the binding configuration stays in effect.
            if (timeout != null)
            {
                ((IClientChannel) result).OperationTimeout = timeout.Value;
            }

            try
            {
                ((IChannel) result).Open();
            }
            catch
            {
                // A channel that failed to open is aborted, so it is not left in the factory.
                ((IChannel) result).Abort();
                throw;
            }
           
            return result;
        }

        /// <summary>
        /// Создает новый канал для wcf сервиса
        /// </summary>
        public IJalneLioService GetNewJalneLioServiceChannel()
        {
            return GetNewJalneLioServiceChannel(JalneLioFrontConfig.Instance.OperationTimeout);
        }

        /// <summary>
        /// Создает новый канал для wcf сервиса c указанным таймаутом операций
        /// </summary>
        /// <param name="operationTimeout">таймаут операций</param>
        public IJalneLioService GetNewJalneLioServiceChannel(TimeSpan? operationTimeout)
        {
            var serviceAddress = JalneLioConfig.JalneLioServiceAddress;
            // Checked even in relay mode, where this address is only forwarded to the relay in the
            // settings.
            if (string.IsNullOrEmpty(serviceAddress))
            {
                throw new JalneLioConfigurationException("braratro.net service name not defined");
            }
            
            // Read once so the factory and endpoint choices below agree even if the setting
            // changes meanwhile.
            bool isUsePosServer = JalneLioConfig.UsePosServer;
            using (channelFactoryAccessSyncObj.GetReadLock())
            {
                //В зависимости от конфига используем фабрику прямого соединения либо фабрику pos-сервера
                ChannelFactory<IJalneLioService> usingChannelFactory = isUsePosServer ? posServerChannelFactory : directConnectionChannelFactory;

                EndpointAddress endpoint;

                if (isUsePosServer)
                {
                    //Достаем значение адреса из конфига
                    endpoint = new EndpointAddress(GetPosServerAddress(usingChannelFactory.Endpoint.Address.Uri));
                }
                else
                {
                    var frontConfig = JalneLioFrontConfig.Instance;
                    Uri serviceAddressUri;
                    try
                    {
                        serviceAddressUri = new Uri(serviceAddress);
                    }
                    catch (UriFormatException e)
                    {
                        throw new JalneLioConfigurationException(e.Message, e);
                    }

                    // A DNS identity is added only when configured, for servers whose certificate
                    // name differs from the host.
                    endpoint = frontConfig.EndpointIdentity.IsNullOrEmpty()
                        ? new EndpointAddress(serviceAddressUri)
                        : new EndpointAddress(serviceAddressUri, EndpointIdentity.CreateDnsIdentity(frontConfig.EndpointIdentity));
                }

               // The channel is created and opened under the read lock, so a concurrent
               // SetCredentials waits until it is open.
               return CreateAndOpenChannel(usingChannelFactory, endpoint, operationTimeout);
            }
        }

        /// <summary>
        /// Создает новый канал для wcf сервиса конфигурации на POS-сервере
        /// </summary>
        public IJalneLioPosConfigurationService GetNewPosConfigurationChannel()
        {
            using (channelFactoryAccessSyncObj.GetReadLock())
            {
                var endpoint = new EndpointAddress(GetPosServerAddress(posServerConfigurationServiceFactory.Endpoint.Address.Uri));
                return CreateAndOpenChannel(posServerConfigurationServiceFactory, endpoint, JalneLioFrontConfig.Instance.OperationTimeout);
            }
        }

        /// <summary>
        /// Собирает адрес POS-сервера Iiko из адреса указанного в конфиге и настроек рабочей станции.
        /// </summary>
        /// <param name="uriFromConfig">Адрес из конфига</param>
        /// <returns>Адрес POS-сервера iiko.net</returns>
        /// <exception cref="JalneLioConfigurationException">Сервер POS-сервера iiko.net некорректен</exception>
        /// <exception cref="NullReferenceException">Невозможно получить URI POS-сервера</exception>
        private Uri GetPosServerAddress(Uri uriFromConfig)
        {
            Uri result;
            try
            {
                string serverNameFromWorkstationSettings = JalneLioConfig.PosServerAddress;
                if (serverNameFromWorkstationSettings.IsNullOrEmpty())
                {
                    // Without a workstation setting the relay is assumed on the cash server host;
                    // scheme, port and path always come from the configured endpoint.
                    string serverHostFromConfig = ServiceFactory.Instance.Config.CashServerConfig.ServerUrl.Host;
                    result = new UriBuilder(uriFromConfig.Scheme, serverHostFromConfig, uriFromConfig.Port, uriFromConfig.PathAndQuery).Uri;
                }
                else
                {
                    // Only the host of this setting is used; any port or path in it is ignored.
                    var uriFromWorkStationSettings = new Uri(serverNameFromWorkstationSettings);
                    result = new UriBuilder(uriFromConfig.Scheme, uriFromWorkStationSettings.Host, uriFromConfig.Port, uriFromConfig.PathAndQuery).Uri;
                }
            }
            catch (UriFormatException e)
            {
                throw new JalneLioConfigurationException(e.Message,e);
            }
            // Uri inequality compares the addresses, so the log entry appears only when the host
            // was actually replaced.
            if (result != uriFromConfig)
            {
                Log.Debug("New PosServerAddress "+result);
            }
            return result;
        }
    }
}
