using System;
using System.Security.Cryptography.X509Certificates;

namespace CampaignEditor
{
    /// <summary>
    /// CampaignEditorのグローバルパラメーター
    /// </summary>
    public interface ICampaignEditorParameter
    {
        /// <summary>
        /// 自動アップデートでダウンロードする最低バージョン
        /// </summary>
        Version SquirrelMinimumVersion { get; }
        /// <summary>
        /// 配信サーバURL（旧）
        /// </summary>
        string DistributionOldServerUrl { get; }
        /// <summary>
        /// 配信サーバURL
        /// </summary>
        string DistributionServerUrl { get; }
    }
}
