/*
 * Starts the plug-in context with a cash server and a main controller present, then checks through
 * the global ServiceFactory what InitContext registered. It looks for the payment type by its
 * system name, the payment actions, the processor for replenishment data, the card parsers in
 * their order, the settings entity type and the storage directory.
 */
using Brarovo.CashServer.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.PaymentSystem.jalneLio.Discounts;
using Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo;
using Brarovo.CashServer.PaymentSystem.jalneLio.OrderItems;
using Brarovo.CashServer.Plugins;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalneLio.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void InitContextRegistersPaymentTypeActionsParsersProcessorAndEntities()
        {
            // A fresh factory drops what earlier tests registered, so the assertions see only what
            // this InitContext adds.
            ServiceFactory.Instance = new ServiceFactory();
            using (var context = new JalneLioPluginContext())
            {
                context.InitContext(new PluginEnvironment { HasCashServer = true, HasMainController = true });

                var services = ServiceFactory.Instance;
                Assert.IsType<JalneLioPaymentType>(NonCashPaymentType.GetExternalPaymentType(PaymentSystemNames.JalneLio));
                Assert.Contains(services.PaymentActions.Actions, a => a is JalneLioPaymentActions);
                // The processor is looked up by data type; JalneLioReplenishmentData must map to
                // the plug-in's own processor.
                Assert.IsType<JalneLioReplenishmentProcessor>(services.PaymentActions.CreateServiceOrderItemProcessor(typeof(JalneLioReplenishmentData)));
                // The discount parser is added first; the others in the order InitContext adds them.
                Assert.Equal(
                    new[] { nameof(JalneLioDiscountCardParser), nameof(EvtazoCardParser), nameof(JalneLioAuthorizedParser), "MagnetCardParser", nameof(JalneLioPreliminaryPaymentsCardParser) },
                    services.CardParsers.Parsers.Select(p => p.GetType().Name));
                Assert.Equal(typeof(JalneLioSettings), EntitiesRegistryBase.FindTypeByFullName(typeof(JalneLioSettings).FullName));
                // InitContext must also have created the plug-in's storage directory.
                Assert.True(System.IO.Directory.Exists(JalneLioCommon.GetPluginStorageDirectory()));
            }
        }
    }
}
