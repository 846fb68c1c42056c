using System;
using CampaignEditor;
using CampaignEditor.Jobs;

namespace BackEnd.Example
{
    /// <summary>
    /// Runs each argument through a two-step chain: step 1 parses it as a date, step 2 formats it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // One worker per step keeps the lines in argument order.
            using (var manager = new ConcurrentJobManager(new JobManagerOption { WorkerCount = 1 }))
            {
                foreach (var arg in args)
                {
                    var text = arg;
                    manager.Add(
                        () => DateFormatHelper.TryParseMultiFormat(text),
                        parsed => parsed.Result.HasValue ? parsed.Result.Value.ToString("yyyy-MM-dd") : "not a date",
                        formatted => Console.WriteLine(text + " -> " + formatted.Result));
                }
                manager.Wait();
            }
        }
    }
}
