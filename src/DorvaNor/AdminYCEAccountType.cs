namespace DorvaNor
{
    /// <summary>
    /// 管理者YCEアカウント種別
    /// </summary>
    public enum AdminYCEAccountType : int
    {
        /// <summary>
        /// 広告管理ツール閲覧権限
        /// </summary>
        Read = 0,
        /// <summary>
        /// 広告管理ツール作業権限
        /// </summary>
        Write = 1
    }
}
