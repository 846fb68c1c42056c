/*
 * Chooses one of two delegates by app type and invokes only that one.
 */
using System;


namespace DorvaNor
{
    /// <summary>
    /// YceAppType型の拡張メソッドを提供します。
    /// </summary>
    public static class YceAppTypeExtensions
    {
        /// <summary>
        /// YceAppTypeに応じて値を返します。
        /// </summary>
        public static T Switch<T>(this YceAppType appType, Func<T> ssResult, Func<T> ydnResult)
        {
            // Any value other than Ss, including an undefined one, takes the Ydn branch.
            return appType == YceAppType.Ss ? ssResult.Invoke() : ydnResult.Invoke();
        }
    }
}
