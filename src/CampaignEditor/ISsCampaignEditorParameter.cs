using DorvaNor;

namespace CampaignEditor
{
    /// <summary>
    /// CampaignEditorのグローバルパラメーター
    /// </summary>
    public interface ISsCampaignEditorParameter : ICampaignEditorParameter
    {
        /// <summary>
        /// Lynks操作パラメーター
        /// </summary>
        LynksParameter Lynks { get; }

        /// <summary>
        /// 広告主ID
        /// </summary>
        string BizId { get; }

        /// <summary>
        /// 広告主アカウント認証sid
        /// </summary>
        string BizCookie { get; }

        /// <summary>
        /// 会社ID
        /// </summary>
        string CompanyId { get; }

        /// <summary>
        /// 管理者アカウント認証id
        /// </summary>
        string ToolsId { get; }

        /// <summary>
        /// 管理者アカウント認証sid
        /// </summary>
        string YbyCookie { get; }

        /// <summary>
        /// アカウント種別
        /// </summary>
        BizAccountType BizAccountType { get; }

        /// <summary>
        /// 管理者YCEアカウント種別
        /// </summary>
        AdminYCEAccountType AdminYceType { get; }

        /// <summary>
        /// 広告主アカウントの認証情報を設定します。
        /// </summary>
        /// <param name="bizId">広告主ID</param>
        /// <param name="bizAccountType">アカウント種別</param>
        /// <param name="bizCookie">認証コード</param>
        void SetAuth(string bizId, BizAccountType bizAccountType, string bizCookie);

        /// <summary>
        /// 管理者YCE機能の認証情報を設定します。
        /// </summary>
        /// <param name="toolsId">管理者ID</param>
        /// <param name="ybyCookie">認証コード</param>
        /// <param name="adminYceType">管理者YCEアカウント種別</param>
        void SetAdminAuth(string toolsId, string ybyCookie, AdminYCEAccountType adminYceType);

        /// <summary>
        /// 管理者YCE機能の認証情報を設定します。
        /// </summary>
        /// <param name="toolsId">管理者ID</param>
        /// <param name="ybyCookie">認証コード</param>
        /// <param name="adminYceType">管理者YCEアカウント種別</param>
        /// <param name="bizId">広告主ID</param>
        /// <param name="companyId">会社ID</param>
        void SetAdminAuth(string toolsId, string ybyCookie, AdminYCEAccountType adminYceType, string bizId, string companyId);

        /// <summary>
        /// ログイン等をせずにテストを行うために、広告主IDを手動で設定する
        /// </summary>
        /// <param name="bizId">広告主ID</param>
        void SetBizIdForTest(string bizId);
    }
}
