/*
 * Builds a service endpoint URL from the configured template for a service name: the
 * location-service address replaces either a placeholder token or the default host, and in admin
 * mode the "/services/" path becomes "/adminServices/". Only the first matching key is used, and
 * with no match the result is an empty string.
 */
using System.Collections.Generic;

namespace CampaignEditor
{
    public class EndpointUrl
    {
        public static string ReplaceEndpointUrl(string serviceName, string locationUrl, Dictionary<string, string> config)
        {
            var retValue = string.Empty;
            foreach (var appserver in config)
            {
                if (appserver.Key == serviceName)
                {
                    if (appserver.Value.Contains("use_address_returned_by_location_service"))
                    {
                        retValue = appserver.Value.Replace("use_address_returned_by_location_service", locationUrl);
                    }
                    else
                    {
                        retValue = appserver.Value.Replace("ss.yahooapis.jp", locationUrl);
                    }
                    break;
                }
            }

            if (YceEnvironmentVariable.IsAdminYce)
            {
                retValue = retValue.Replace("/services/", "/adminServices/");
            }

            return retValue;
        }
    }
}
