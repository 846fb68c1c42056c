/*
 * Base for queued jobs, holding a key, a priority, retry counters and a cancellation token, with
 * comparison by priority. Create builds jobs that report to a handler: Job<TResult> for functions
 * and NoResultJob for actions. CreateSync builds SyncJob variants that a caller can block on until
 * the job finishes.
 */
using System;
using System.Threading;

namespace CampaignEditor.Jobs
{
    public abstract class Job : IJob
    {
        public abstract JobResult Execute();
        /// <summary>
        /// The key defaults to null and the priority to Normal.
        /// </summary>
        protected Job(string jobKey = null, JobPriority priority = JobPriority.Normal)
        {
            JobKey = jobKey;
            Priority = priority;
        }

        #region Retry
        /// <summary>
        /// Not changed by this class; SyncJob compares RetryCount with the retry limit carried by
        /// JobRetryException.
        /// </summary>
        public int RetryCount { get; set; }
        public int RetryMaxCount { get; set; }
        #endregion

        public string JobKey { get; }
        public JobPriority Priority { get; }
        /// <summary>
        /// Settable after construction; the Execute methods of NoResultJob and Job&lt;TResult&gt;
        /// return an empty result without running the work if it is already cancelled.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// WorkerThread で Job 実行前前に実行
        /// 例：AutoResetEvent を渡して、AddAndWait() に対応させる。
        /// </summary>
        public virtual bool PreExecute()
        {
            return true;
        }

        /// <summary>
        /// Compares Priority alone, so jobs of equal priority compare as 0, and the order follows
        /// JobPriority's underlying values.
        /// </summary>
        public int CompareTo(IJob other)
        {
            return this.Priority.CompareTo(other.Priority);
        }
        public static Job<TResult> Create<TResult>(Func<TResult> jobFunc, Action<JobResult<TResult>> resultHandler, string jobKey = null, JobPriority priority=JobPriority.Normal)
        {
            return new Job<TResult>(jobFunc, resultHandler, jobKey, priority);
        }

        public static Job Create(Action jobFunc, Action<JobResult> resultHandler, string jobKey = null, JobPriority priority=JobPriority.Normal)
        {
            return new NoResultJob(jobFunc, resultHandler, jobKey, priority);
        }

        /// <summary>
        /// Overloads that set a priority without a key.
        /// </summary>
        public static Job<TResult> Create<TResult>(Func<TResult> jobFunc, Action<JobResult<TResult>> resultHandler, JobPriority priority)
        {
            return new Job<TResult>(jobFunc, resultHandler, null, priority);
        }
        public static Job Create(Action jobFunc, Action<JobResult> resultHandler, JobPriority priority)
        {
            return new NoResultJob(jobFunc, resultHandler, null, priority);
        }


        /// <summary>
        /// This token limits the caller's wait in SyncJob.Wait; the job's own CancellationToken
        /// property is left unset.
        /// </summary>
        public static SyncJob<TResult> CreateSync<TResult>(Func<TResult> jobFunc, CancellationToken cancellationToken, JobPriority priority = JobPriority.Normal)
        {
            return new SyncJob<TResult>(jobFunc, cancellationToken, null, priority);
        }

        public static SyncJob CreateSync(Action jobFunc, CancellationToken cancellationToken, JobPriority priority = JobPriority.Normal)
        {
            return new NoResultSyncJob(jobFunc, cancellationToken, null, priority);
        }
    }
}
