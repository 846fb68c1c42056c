namespace DorvaNor
{
    /// <summary>
    /// YCEが動いているアプリの種別
    /// </summary>
    public enum YceAppType
    {
        /// <summary>
        /// Ss向け
        /// </summary>
        Ss,
        /// <summary>
        /// Ydn向け
        /// </summary>
        Ydn
    }
}
