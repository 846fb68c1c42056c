namespace CampaignEditor
{
    /// <summary>
    /// SSメインDBアカウAPI アカウント種別の列挙値
    /// </summary>
    public enum BizAccountType
    {
        /// <summary>
        /// 一般広告主アカウントであることを示します
        /// </summary>
        User = 0,
        /// <summary>
        /// 広告主アカウントにログイン中に、管理者YCE機能から起動されたセッションであることを示します
        /// </summary>
        Admin = 1,
        /// <summary>
        /// 広告主アカウント以外のアカウント種別であることを示します
        /// </summary>
        Other = -1
    }
}
