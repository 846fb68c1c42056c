using CommonLibrary;
namespace CampaignEditor
{
    /// <summary>
    /// Web API 情報を表すクラス
    /// </summary>
    public interface IRestApiInformation
    {
        string ApiBaseUrl { get; }
        /// <summary>
        /// アクセストークンを取得し返します。
        /// </summary>
        /// <param name="reauthorize">OAuthトークン情報を取得するデリゲート</param>
        /// <param name="refresh">リクエストのみのリフレッシュトークン実行する際はtrue</param>
        /// <returns>アクセストークン</returns>
        string GetAccessToken(System.Func<OAuthTokenInformation> reauthorize, bool refresh = false);
    }
}
