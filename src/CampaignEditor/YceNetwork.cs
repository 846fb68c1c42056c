namespace CampaignEditor
{
    /// <summary>
    /// YCE接続先サーバー
    /// </summary>
    public enum YceNetwork
    {
        /// <summary>
        /// 本番環境
        /// </summary>
        Production,
        /// <summary>
        /// サンドボックス
        /// </summary>
        SandBox,
        /// <summary>
        /// 現行環境
        /// </summary>
        Current,
        /// <summary>
        /// QA1
        /// </summary>
        QA1,
        /// <summary>
        /// QA2
        /// </summary>
        QA2,
    }
}
