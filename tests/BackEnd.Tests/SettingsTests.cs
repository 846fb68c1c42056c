/*
 * Checks EndpointUrl.ReplaceEndpointUrl and YceAppType.Switch. ReplaceEndpointUrl looks up a
 * service name in a configuration dictionary. For the Campaign entry it puts in the given location
 * host, the Report entry comes back unchanged, and an unknown name gives an empty string. The
 * static IsAdminYce flag chooses the service path segment and the registry subkey, so it is saved
 * and restored in finally.
 */
using System;
using System.Collections.Generic;
using CampaignEditor;
using DorvaNor;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// These tests share the static edition flag, so they live in one class and never run in parallel.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Campaign's host is the one to be replaced by the location host, while Report's address
        /// is used exactly as written.
        /// </summary>
        private static readonly Dictionary<string, string> Config = new Dictionary<string, string>
        {
            { "Campaign", "https://use_address_returned_by_location_service/services/V1/CampaignService" },
            { "Report", "https://fixed.example/services/V1/ReportService" }
        };

        [Fact]
        public void EndpointUrlTakesTheLocationAddressAndTheEditionPath()
        {
            var saved = YceEnvironmentVariable.IsAdminYce;
            try
            {
                YceEnvironmentVariable.IsAdminYce = false;
                Assert.Equal("https://location.test/services/V1/CampaignService", EndpointUrl.ReplaceEndpointUrl("Campaign", "location.test", Config));
                Assert.Equal("https://fixed.example/services/V1/ReportService", EndpointUrl.ReplaceEndpointUrl("Report", "location.test", Config));
                Assert.Equal("", EndpointUrl.ReplaceEndpointUrl("Unknown", "location.test", Config));
                // Captured so the admin case can be shown to use a different subkey.
                var mainKey = YceEnvironmentVariable.RegistrySubKey;

                // The admin edition puts adminServices in place of services in the path.
                YceEnvironmentVariable.IsAdminYce = true;
                Assert.Equal("https://location.test/adminServices/V1/CampaignService", EndpointUrl.ReplaceEndpointUrl("Campaign", "location.test", Config));
                Assert.NotEqual(mainKey, YceEnvironmentVariable.RegistrySubKey);
            }
            finally
            {
                YceEnvironmentVariable.IsAdminYce = saved;
            }
        }

        [Fact]
        public void SwitchInvokesOnlyTheChosenDelegate()
        {
            // Throws if invoked, so each assertion also proves that the delegate not chosen was
            // never called.
            Func<string> never = () => throw new InvalidOperationException();
            Assert.Equal("ss", YceAppType.Ss.Switch(() => "ss", never));
            Assert.Equal("ydn", YceAppType.Ydn.Switch(never, () => "ydn"));
        }
    }
}
