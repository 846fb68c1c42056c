/*
 * Parses typed date text by trying several variants of the current culture's short date pattern,
 * then a leading-zero repair, then the same variants of the Japanese culture's pattern, and
 * returns null when none match. Hyphens are first turned into slashes, so one set of patterns
 * covers both separators. The pattern arrays are rebuilt on every access, so a culture change
 * takes effect on the next call.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CampaignEditor
{
    public class DateFormatHelper
    {
        /// <summary>
        /// Separators rewritten to "/" before parsing; a separator added here becomes accepted
        /// input.
        /// </summary>
        public static readonly string[] AvailSeparators = {
            "/",
            "-"
        };

        /// <summary>
        /// The four variants are: the pattern as is, single-digit month and day, no slashes, and no
        /// slashes with single-digit month and day. Only "/" is stripped, so a pattern with another
        /// separator keeps it in every variant.
        /// </summary>
        static string[] DateFormats => new string[]
        {
            CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern,
            CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace("MM", "M").Replace("dd", "d"),
            CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace("/", ""),
            CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace("/", "").Replace("MM", "M").Replace("dd", "d")
        };

        static string[] DateFormatsJp => new string[]
        {
            new CultureInfo("ja-JP").DateTimeFormat.ShortDatePattern,
            new CultureInfo("ja-JP").DateTimeFormat.ShortDatePattern.Replace("MM", "M").Replace("dd", "d"),
            new CultureInfo("ja-JP").DateTimeFormat.ShortDatePattern.Replace("/", ""),
            new CultureInfo("ja-JP").DateTimeFormat.ShortDatePattern.Replace("/", "").Replace("MM", "M").Replace("dd", "d")
        };


        public static Nullable<DateTime> TryParseMultiFormat(string dateText)
        {
            // Null or whitespace text passes through unchanged, every TryParseExact call fails on
            // it, and the method returns null.
            dateText = string.IsNullOrWhiteSpace(dateText)
                ? dateText
                : AvailSeparators.Aggregate(dateText, (current, separator) => current.Replace(separator, "/"));

            foreach (var format in DateFormats)
            {
                DateTime date;
                // A null provider makes TryParseExact use the current culture, the same culture
                // the patterns come from.
                if (DateTime.TryParseExact(dateText, format, null, DateTimeStyles.None, out date))
                {
                    return date;
                }
            }

            //月に「0」が付いていない場合の支援
            if (dateText != null && dateText.Length <= 7)
            {
                // The zero-insertion retry is tried only for text no shorter than the shortest
                // pattern and at most seven characters long.
                if (dateText.Length >= DateFormats.Min(x => x.Length))
                {
                    // The month position is taken from the slashless pattern, so it lines up with
                    // input typed without separators. For "yyyyMMdd" the index is 4, so a
                    // seven-character input gets "0" inserted after its fourth character and is
                    // tried against all four patterns again.
                    var monthIndex = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern.Replace("/", "").IndexOf("M", 0);
                    if (monthIndex >= 0)
                    {
                        var newDateText = dateText.Insert(monthIndex, "0");
                        foreach (var format in DateFormats)
                        {
                            DateTime date;
                            if (DateTime.TryParseExact(newDateText, format, null, DateTimeStyles.None, out date))
                            {
                                return date;
                            }
                        }
                    }
                }
            }

            //Jpのフォーマットも判定する
            foreach (var format in DateFormatsJp)
            {
                DateTime date;
                // The Japanese patterns are tried on the separator-normalised text, still with the
                // current culture as the provider.
                if (DateTime.TryParseExact(dateText, format, null, DateTimeStyles.None, out date))
                {
                    return date;
                }
            }

            // Null means that no pattern matched.
            return null;
        }
    }
}
