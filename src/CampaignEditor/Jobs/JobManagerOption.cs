/*
 * Settings read by JobManagerBase: worker count, queue capacity, worker idle timeout and an
 * optional outer token that also cancels the manager.
 */
using System.Threading;
namespace CampaignEditor.Jobs
{
    public class JobManagerOptionPart
    {
        public int WorkerCount { get; set; } = 4;
        public int BoundedCapacity { get; set; } = 100;
        public int WorkerStandByTimeoutMilliseconds { get; set; } = 10000;
    }
    public class JobManagerOption : JobManagerOptionPart
    {
        public CancellationToken? CancellationToken { get; set; }
    }
}
