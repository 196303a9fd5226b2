/*
 * Checks the settings the plug-in fetches and sends. The minute tick writes front settings from
 * the service to FrontSettings.xml and loads delivery settings, and the file stays untouched while
 * the service is down. Turning the POS server on sends the organization credentials to the POS
 * configuration service, after which settings are fetched through it. The hour tick uploads
 * diagnostic counters at most once a day. Another test converts stored server data into
 * JalneLioSettings and back, to see that a cleared payment type is dropped. PluginFile resolves
 * file names inside the plug-in storage directory.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.Services;
using FrontHost;
using Xunit;

namespace JalneLio.Tests
{
    public class SettingsTests
    {
        private static string PluginFile(string name)
        {
            // Joins the name with the directory the plug-in stores its files in.
            return Path.Combine(JalneLioCommon.GetPluginStorageDirectory(), name);
        }

        [Fact]
        public void MinuteTickStoresFrontAndDeliverySettingsFromTheService()
        {
            using (var front = TestFront.Start())
            {
                ServiceSteps.WaitOnline();

                front.Execute("tick minute");

                // The file is read right after the tick, with no wait in between.
                var frontSettings = File.ReadAllText(PluginFile("FrontSettings.xml"));
                Assert.Contains("<MinDenominationForChange>100</MinDenominationForChange>", frontSettings);
                Assert.Contains("<SuggestReplenishForChange>true</SuggestReplenishForChange>", frontSettings);
                Assert.Contains("<CardNumberMask>7777????</CardNumberMask>", frontSettings);
                Assert.Contains(front.Service.State.Calls, c => c.StartsWith("GetDeliverySettings"));
                // Delivery settings are checked on the static instance rather than in a file.
                Assert.True(Brarovo.CashServer.PaymentSystem.jalneLio.DeliverySettings.Instance.Settings.AuthorizationByClientEnabled);
            }
        }

        [Fact]
        public void SettingsReloadedWithoutTheirPaymentTypeDropIt()
        {
            using (var front = TestFront.Start())
            {
                // The payment type is set on the settings converted at start.
                var settings = (JalneLioSettings)ObjectConverter.ConvertFromServerData(front.Settings);
                Assert.NotNull(settings.RelatedType);
                front.Settings.RelatedType = null;

                // Converting again from data with no type must clear the old value rather than
                // keep it.
                settings.ConvertFrom(front.Settings, null);

                Assert.Null(settings.RelatedType);
            }
        }

        [Fact]
        public void SettingsAreKeptWhenTheServiceIsDown()
        {
            using (var front = TestFront.Start())
            {
                // The plug-in counts the 15 s between pings from its start.
                var started = DateTime.Now;
                ServiceSteps.WaitOnline();
                front.Execute("tick minute");
                var file = PluginFile("FrontSettings.xml");
                // Both the write time and the content are kept, to show the second tick did not
                // even rewrite the same text.
                var written = File.GetLastWriteTimeUtc(file);
                var content = File.ReadAllText(file);

                ServiceSteps.TakeServiceDown(front, started);
                front.Execute("tick minute");

                Assert.Equal(written, File.GetLastWriteTimeUtc(file));
                Assert.Equal(content, File.ReadAllText(file));
                // The value loaded into memory before the outage stays 100.
                Assert.Equal(100, FrontSettings.Instance.Settings.MinDenominationForChange);
            }
        }

        [Fact]
        public void SettingsChangeWithPosServerSendsTheSettingsToThePosConfigurationService()
        {
            using (var front = TestFront.Start())
            {
                // The plug-in counts the 15 s between pings from its start.
                var started = DateTime.Now;
                ServiceSteps.WaitOnline();

                front.Execute("settings pos on");
                // Sleeps past the 15 s ping interval so the following 5 s tick runs.
                ServiceSteps.SleepUntil(started.AddSeconds(15.5));
                front.Execute("tick 5s");

                // Exactly one upload, carrying the organization id, the password and the service's
                // own address as main server host.
                var sent = Assert.Single(front.Service.State.PosSettings);
                Assert.Equal(Front.OrganizationId, sent.OrganizationId);
                Assert.Equal("secret", sent.Password);
                Assert.Equal(front.Service.ServiceAddress.ToString(), sent.MainServerHost);

                // The settings now come through the POS server.
                front.Execute("tick minute");
                Assert.Contains(front.Service.State.Calls, c => c.StartsWith("GetFrontSettings"));
            }
        }

        [Fact]
        public void HourTickUploadsTheDiagnosticCountersOnceADay()
        {
            using (var front = TestFront.Start())
            {
                ServiceSteps.WaitOnline();
                // The last upload was yesterday.
                ((ServerDiagnosticData)DiagnosticDataService.Instance.GetServerDiagnosticData()).LastSentTime = DateTime.Today.AddDays(-1);

                front.Execute("tick hour");
                // A second hour tick on the same day must not upload again.
                front.Execute("tick hour");

                var upload = Assert.Single(front.Service.State.Diagnostics);
                // The upload covers yesterday's date.
                Assert.Equal(DateTime.Today.AddDays(-1), upload.StatisticDate);
                Assert.Equal(Front.OrganizationId, upload.OrganizationExternalId);
                Assert.Equal(Front.OrganizationId, upload.CrmOrganizationId);
                Assert.Equal(Environment.MachineName, upload.ComputerName);
                // The new LastSentTime, today, is saved to DiagnosticData.xml.
                Assert.Contains("<LastSentTime>" + DateTime.Today.ToString("yyyy-MM-dd"), File.ReadAllText(PluginFile("DiagnosticData.xml")));
            }
        }
    }
}
