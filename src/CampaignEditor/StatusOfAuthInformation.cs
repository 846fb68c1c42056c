namespace CampaignEditor
{
    /// <summary>
    /// 認証中の状態
    /// </summary>
    public enum StatusOfAuthInformation : int
    {
        /// <summary>
        ///不明
        /// </summary>
        None,

        /// <summary>
        /// 認証情報の取得成功
        /// </summary>
        Success,

        /// <summary>
        /// 再試行しても取得できない(ロスコ側の不具合)
        /// </summary>
        AuthInfoNotAcquired,

        /// <summary>
        /// 認可コードの指定無し(ブラウザで認証ページを経由してない)
        /// </summary>
        AuthCodeUnspecified,

        /// <summary>
        /// 認可コード期限きれ(認証の手続きから15秒以上経過したと思われる)
        /// </summary>
        AuthCodeExpired,

        /// <summary>
        /// リフレッシュトークンでの認証処理に失敗、例外系
        /// </summary>
        ByRefreshTokenFailedWithException,

        /// <summary>
        /// リフレッシュトークンでの認証処理に失敗
        /// </summary>
        ByRefreshTokenFailed,

        /// <summary>
        /// 認可コードでの認証処理に失敗、例外系
        /// </summary>
        ByAuthCodeFailedWithException,

        /// <summary>
        /// 認可コードでの認証処理に失敗
        /// </summary>
        ByAuthCodeFailed,

        /// <summary>
        /// ユーザーURI関係でエラー（認証は成功）
        /// </summary>
        GettingUserIdFailed
    }
}
