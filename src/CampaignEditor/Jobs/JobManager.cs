/*
 * A job manager whose queue type is ConcurrentQueue<IJob>; each constructor passes Init an option,
 * none, or one built from a worker count and an optional cancellation token.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace CampaignEditor.Jobs
{
    public class JobManager : JobManagerBase<ConcurrentQueue<IJob>>
    {
        /// <summary>
        /// With a null option, a default JobManagerOption is created the first time it is read.
        /// </summary>
        public JobManager() : this(null)
        {
        }

        public JobManager(JobManagerOption option)
        {
            Init(option);
        }
        public JobManager(int workerCount):this(new JobManagerOption() { WorkerCount = workerCount })
        {
        }
        public JobManager(int workerCount, CancellationToken cancellationToken):this(new JobManagerOption() { WorkerCount = workerCount, CancellationToken = cancellationToken })
        {
        }
    }
}
