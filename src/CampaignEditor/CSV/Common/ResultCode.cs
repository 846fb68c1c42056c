namespace CampaignEditor.CSV.Common
{
    /// <summary>
    /// 結果文字列
    /// </summary>
    public enum ResultCode : int
    {
        /// <summary>
        /// 成功
        /// </summary>
        Success = 0,

        /// <summary>
        /// エラー
        /// </summary>
        Error = 0xFF01,

        /// <summary>
        /// 外部エラー
        /// </summary>
        ExternalError = 0xFF02,

        /// <summary>
        /// エンコードエラー
        /// </summary>
        EncodeError = 0xFF03,

        /// <summary>
        /// 取消し
        /// </summary>
        Cancel = 0xFF04,

        /// <summary>
        /// ファイルIOエラー
        /// </summary>
        FileIOError = 0xFF05,

        /// <summary>
        /// 未定義
        /// </summary>
        UnDefine
    }
}
