namespace CommonLibrary
{
    /// <summary>
    /// OAuthトークン情報
    /// </summary>
    public class OAuthTokenInformation
    {
    }
}
