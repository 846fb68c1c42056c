/*
 * Job manager whose queues order jobs through a priority queue collection, with overloads that
 * build each job with a JobPriority.
 */
using System;
using Yahoo.Collections.Concurrent;
namespace CampaignEditor.Jobs
{
    /// <summary>
    /// 優先度付きジョブマネージャー
    /// ジョブの実行順が不確定なので、依存性の低いものにしか向かないです
    /// </summary>
    public class PriorityJobManager : JobManagerBase<ConcurrentPriorityQueue<IJob>>, IPriorityJobManager
    {
        public PriorityJobManager() : this(null) { }
        public PriorityJobManager(JobManagerOption option)
        {
            this.Init(option);
        }
        public void Add<TResult>(Func<TResult> jobFunc, Action<JobResult<TResult>> handler, JobPriority jobPriority)
        {
            // Add(IJob) reports whether the job was accepted; these overloads return nothing, so
            // that result is not passed on.
            this.Add(Job.Create(jobFunc, handler, jobPriority));
        }
        public void Add(Action jobFunc, Action<JobResult> handler, JobPriority jobPriority)
        {
            this.Add(Job.Create(jobFunc, handler, jobPriority));
        }
        public void Add(Action jobFunc, JobPriority jobPriority)
        {
            // An empty handler discards the outcome of an action job.
            this.Add(Job.Create(jobFunc, (_) => { }, jobPriority));
        }
        public TResult Execute<TResult>(Func<TResult> jobFunc, JobPriority priority)
        {
            // The sync job gets the manager token, so reading it here also starts the manager.
            return Execute(Job.CreateSync(jobFunc, this.CancellationToken, priority));
        }
        public void Execute(Action jobFunc, JobPriority priority)
        {
            this.Execute(Job.CreateSync(jobFunc, this.CancellationToken, priority));
        }
    }
}
