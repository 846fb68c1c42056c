/*
 * Process-wide static settings: whether the admin edition is running, the network, and a registry
 * subkey that the admin flag chooses.
 */
namespace CampaignEditor
{
    public class YceEnvironmentVariable
    {
        /// <summary>
        /// Mainの場合はfalse
        /// </summary>
        public static bool IsAdminYce { get; set; }

        public static YceNetwork Network { get; set; }
        /// <summary>
        /// The admin and main editions read and write separate subkeys, so their registry settings
        /// stay apart.
        /// </summary>
        public static string RegistrySubKey
        {
            get
            {
                if (!IsAdminYce)
                {
                    return "Software\\Example Vendor\\ysa_campaign_editor";
                }
                else
                {
                    return "Software\\Example Vendor\\ysa_campaign_editor_AdminYCE";
                }
            }
        }
    }
}
