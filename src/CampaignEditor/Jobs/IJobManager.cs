/*
 * Declares the contracts between the job managers and their jobs. Callers hand work to a manager
 * through Add overloads, which queue it and report whether it was accepted, or through Execute,
 * which blocks for the result; IJobManagerCommon adds waiting, shutdown and cancellation. IJob is
 * what a manager drives: PreExecute decides whether the job runs, Execute does the work, and
 * JobKey, RetryCount, Priority and CancellationToken steer de-duplication, retries, ordering and
 * skipping.
 */
using System;
using System.Threading;
namespace CampaignEditor.Jobs
{

    public interface IJobManager : IJobManagerCommon
    {
        bool Add(IJob job);
        bool Add<TResult>(Func<TResult> jobFunc, Action<JobResult<TResult>> handler);
        bool Add(Action jobFunc, Action<JobResult> handler);
        bool Add(Action jobFunc);
        TResult Execute<TResult>(Func<TResult> jobFunc);
        void Execute(Action jobFunc);
    }
    public interface IJobManagerCommon : IDisposable
    {
        // 追加したJobが無くなるまで待つ
        bool Wait();
        bool Wait(bool throwException, bool clearExceptions);
        void WaitExit();
        // 終了時に呼ばれる
        void OnExit(Action<AggregateException> callbackAction);
        // キャンセル
        void Cancel();
    }
    public interface IChainJob<TSource, TResult>
    {
        Func<TSource, TResult> Func { get; }
    }

    public interface IConcurrentJobManager : IJobManager
    {
        /// <summary>
        /// Each later step receives the whole JobResult of the step before it, so it can see that
        /// step's exception as well as its result.
        /// </summary>
        void Add<T1, T2>(Func<T1> job1, Func<JobResult<T1>, T2> job2, Action<JobResult<T2>> resultHandler);
        void Add<T1, T2, T3>(Func<T1> job1, Func<JobResult<T1>, T2> job2, Func<JobResult<T2>, T3> job3, Action<JobResult<T3>> resultHandler);
        void Add<T1, T2, T3, T4>(Func<T1> job1, Func<JobResult<T1>, T2> job2, Func<JobResult<T2>, T3> job3, Func<JobResult<T3>, T4> job4, Action<JobResult<T4>> resultHandler);
        void Add<T1, T2, T3, T4, T5>(Func<T1> job1, Func<JobResult<T1>, T2> job2, Func<JobResult<T2>, T3> job3, Func<JobResult<T3>, T4> job4, Func<JobResult<T4>, T5> job5, Action<JobResult<T5>> resultHandler);
    }
    public interface IJob : IComparable<IJob>
    {
        /// <summary>
        /// In JobManagerBase a later job with the same non-empty key replaces an earlier one that
        /// has not started yet.
        /// </summary>
        string JobKey { get; }
        int RetryCount { get; set; }
        /// <summary>
        /// JobManagerBase queues the job for a worker only when this returns true.
        /// </summary>
        bool PreExecute();
        JobResult Execute();
        JobPriority Priority { get; }
        CancellationToken CancellationToken { get; }
    }
    public interface IJob<TResult>
    {
        Func<TResult> Func { get; }
    }
    public interface IJobResult<out TResult>
    {
        TResult Result { get; }
        Exception Exception { get; }
        bool HasException { get; }
    }
    public enum JobPriority
    {
        Highest = 0,
        AboveNormal = 1,
        Normal = 2,
        BelowNormal = 3,
        Lowest = 4
    }
    public interface IPriorityJobManager : IJobManager
    {
        void Add<TResult>(Func<TResult> jobFunc, Action<JobResult<TResult>> handler, JobPriority jobPriority);
        void Add(Action jobFunc, Action<JobResult> handler, JobPriority jobPriority);
        void Add(Action jobFunc, JobPriority jobPriority);
        TResult Execute<TResult>(Func<TResult> jobFunc, JobPriority priority);
        void Execute(Action jobFunc, JobPriority priority);
    }
    public interface ISyncJob : IJob
    {
        void Wait();
    }
    public interface ISyncJob<TResult> : ISyncJob
    {
        TResult Result { get; }
    }
}
