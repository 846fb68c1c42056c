/*
 * Checks DateFormatHelper.TryParseMultiFormat under two cultures. Under ja-JP it accepts slashed,
 * dashed single-digit and compact digit forms, and returns null for empty, null, non-date and
 * out-of-range text; under the invariant culture, month/day/year text parses as well. The culture
 * is swapped and then restored in finally, so other tests keep theirs.
 */
using System;
using System.Globalization;
using CampaignEditor;
using Xunit;

namespace BackEnd.Tests
{
    public class DateFormatHelperTests
    {
        [Fact]
        public void ParsesTheCurrentCultureThenTheJapaneseFormats()
        {
            var saved = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("ja-JP");
                Assert.Equal(new DateTime(2024, 1, 5), DateFormatHelper.TryParseMultiFormat("2024/01/05"));
                Assert.Equal(new DateTime(2024, 1, 5), DateFormatHelper.TryParseMultiFormat("2024-1-5"));
                Assert.Equal(new DateTime(2024, 1, 5), DateFormatHelper.TryParseMultiFormat("20240105"));
                // Seven digits still parse: reading 13 as the month is impossible, so "2024131"
                // becomes month 1, day 31.
                Assert.Equal(new DateTime(2024, 1, 31), DateFormatHelper.TryParseMultiFormat("2024131"));
                // The month 13 in "2024/13/01" makes it fail instead of being reread as day and
                // month.
                foreach (var text in new[] { "", null, "abc", "2024/13/01" })
                {
                    Assert.Null(DateFormatHelper.TryParseMultiFormat(text));
                }

                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                Assert.Equal(new DateTime(2024, 1, 5), DateFormatHelper.TryParseMultiFormat("01/05/2024"));
                Assert.Equal(new DateTime(2024, 1, 5), DateFormatHelper.TryParseMultiFormat("2024/01/05"));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }
    }
}
