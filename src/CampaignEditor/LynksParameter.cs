/*
 * Plain holder that carries REST API information, cookies, identifiers and the account type
 * together as one object.
 */
namespace CampaignEditor
{
    public class LynksParameter
    {
        public IRestApiInformation Info { get; set; }
        public string BizId { get; set; }
        public string BizCookie { get; set; }
        public string YbyCookie { get; set; }
        public string CompanyId { get; set; }
        public string ToolsId { get; set; }
        public BizAccountType BizAccountType { get; set; }
    }
}
