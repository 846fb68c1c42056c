namespace CampaignEditor
{
    /// <summary>
    /// 言語
    /// </summary>
    public enum YceLanguage
    {
        /// <summary>
        /// 不明
        /// </summary>
        Unknown,

        /// <summary>
        /// 日本語
        /// </summary>
        Japanese,

        /// <summary>
        /// 英語
        /// </summary>
        English
    }
}
