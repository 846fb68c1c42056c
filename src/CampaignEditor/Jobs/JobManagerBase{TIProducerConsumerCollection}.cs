/*
 * Runs queued jobs on a pool of worker tasks in two stages. Add puts a job on the job queue; one
 * producer task takes each job, calls PreExecute, and moves runnable ones onto a running queue,
 * starting workers until WorkerCount are alive, and each worker takes jobs until its standby
 * timeout passes with nothing to take. Start builds everything lazily, on the first Add, Wait or
 * token read. Job errors are gathered in a bag and thrown by Wait or WaitExit, and a recorded
 * manager-cancel exception is thrown in their place. Wait drains running jobs by briefly parking
 * the producer; WaitExit closes the queue and disposes the manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace CampaignEditor.Jobs
{
    /// <summary>
    /// TIProducerConsumerCollection decides the order in which jobs leave both queues; it needs a
    /// parameterless constructor because each queue is built around a fresh instance.
    /// </summary>
    public abstract class JobManagerBase<TIProducerConsumerCollection> : JobManagerBase, IJobManager
        where TIProducerConsumerCollection : IProducerConsumerCollection<IJob>, new()
    {
        private readonly object _startLockObj = new object();
        private readonly object _waitLockObj = new object();
        private readonly object _consumerLockObj = new object();
        /// <summary>
        /// Maps each non-empty JobKey to the newest job added with it; a worker skips any job that
        /// is no longer the value stored here.
        /// </summary>
        private ConcurrentDictionary<string, IJob> _jobKeyList = new ConcurrentDictionary<string, IJob>();
        private BlockingCollection<IJob> _jobQueue = null;
        /// <summary>
        /// Stays null until the producer has a runnable job, and WaitRunningZero completes,
        /// disposes and nulls it, so later jobs get a new one from CheckRunningQueue.
        /// </summary>
        private BlockingCollection<IJob> _runningQueue = null;
        /// <summary>
        /// Live worker tasks keyed by task id; its count is what CheckConsumer compares with
        /// WorkerCount.
        /// </summary>
        private ConcurrentDictionary<int, Task> _consumers = new ConcurrentDictionary<int, Task>();
        private ConcurrentBag<Exception> _exceptions = new ConcurrentBag<Exception>();
        private CancellationTokenSource _managerCancellationTokenSource = null;
        private bool _isStarted = false;
        private Task _producer = null;
        private JobManagerCancelException _jobManagerCancelException;
        private object _jobManagerCancelExceptionLockObj = new object();
        public void Start()
        {
            // Checked once outside the lock so an already-started manager skips locking, and again
            // inside so two racing callers build only one set of queues.
            if (this._isStarted)
                return;
            lock (this._startLockObj)
            {
                if (this._isStarted)
                    return;
                // When the option carries a token, cancelling that token also cancels the manager,
                // while cancelling the manager leaves the caller's token untouched.
                this._managerCancellationTokenSource = this.option.CancellationToken.HasValue ? CancellationTokenSource.CreateLinkedTokenSource(this.option.CancellationToken.Value) : new CancellationTokenSource();
                // BoundedCapacity caps the queue, so Add blocks while it already holds that many
                // jobs, 100 by default.
                this._jobQueue = new BlockingCollection<IJob>(new TIProducerConsumerCollection(), this.option.BoundedCapacity);
                this.RunProducer();
                this._isStarted = true;
            }
        }
        protected CancellationToken CancellationToken
        {
            // Reading the token starts the manager; after Dispose, or after WaitExit on a manager
            // that never started, the source is null and None is returned.
            get { this.Start(); return this._managerCancellationTokenSource?.Token ?? CancellationToken.None; }
        }
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public bool Wait()
        {
            return Wait(true, true);
        }
        public bool Wait(bool throwException, bool clearExceptions)
        {
            this.Start();
            lock (this._waitLockObj)
            {
                using (var waitingJob = new ManualResetEventSlim())
                {
                    // When the producer reaches this wait job, every job added before it has
                    // passed PreExecute; the job then holds the producer until Signal, so nothing
                    // is moved onto the running queue while that queue is drained and disposed.
                    var waitingJobAction = new WaitJob(this.CancellationToken, () =>
                    {
                        try
                        {
                            waitingJob.Set();
                        }
                        catch
                        {
                        }
                    });
                    // If the manager is cancelled or closed the wait job is refused and the method
                    // goes straight to draining.
                    if (Add(waitingJobAction))
                    {
                        try
                        {
                            // JobManagerがCancelすればキャンセル
                            waitingJob.Wait(this.CancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            // 無視
                        }
                    }
                    this.WaitRunningZero();
                    try
                    {
                        if (throwException)
                        {
                            this.ThrowCachedException();
                        }
                    }
                    finally
                    {
                        if (clearExceptions)
                        {
                            this._exceptions = new ConcurrentBag<Exception>();
                        }
                        // Signal runs even when collected errors are thrown, so the producer is
                        // released; PreExecute then returns false and the wait job is dropped
                        // without running.
                        waitingJobAction.Signal();
                    }

                    // True when jobs added after the wait job are still in the job queue, waiting
                    // for the released producer.
                    return (this._jobQueue.Count > 0);
                }
            }
        }
        private void ThrowCachedException()
        {
            // キャンセルエラーはキャッシュした場合はキャンセルエラーだけ
            if (this._jobManagerCancelException != null)
            {
                throw this._jobManagerCancelException;
            }
            // エラー
            var exceptions = this._exceptions.ToArray();
            if (exceptions != null && exceptions.Length > 0)
            {
                throw new AggregateException(exceptions);
            }
        }
        private void WaitRunningZero()
        {
            if (this._runningQueue != null)
            {
                // Completing adding lets each worker's TryTake return at once when the queue is
                // empty instead of waiting out its standby timeout.
                this._runningQueue.CompleteAdding();
                // とりあえずタスク最低1秒は待つ
                SpinWait.SpinUntil(() => { return (_consumers.Count <= 0 && (_runningQueue.Count <= 0 || this.CancellationToken.IsCancellationRequested)); }, 1000);
                // 待つ
                while (_consumers.Count > 0 || (_runningQueue.Count > 0 && !this.CancellationToken.IsCancellationRequested))
                {
                    Thread.Sleep(500);
                }
                // 片付け
                _runningQueue.Dispose();
            }
            this._runningQueue = null;
        }
        public void WaitExit()
        {
            this.WaitExit(true);
        }
        public void WaitExit(bool throwException)
        {
            lock (this._startLockObj)
            {
                // Marking the manager started keeps Start from building queues later, so a manager
                // that never started stays empty and Add refuses new jobs because the job queue is
                // null.
                this._isStarted = true;
            }
            // Completing the job queue lets the producer finish the jobs already queued and then
            // leave its loop, which also completes the running queue.
            this._jobQueue?.CompleteAdding();
            try
            {
                this._producer?.Wait(this.CancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancelled manager's producer ends on its own; the cancel reason is thrown below.
            }
            if (this._runningQueue != null)
            {
                // 動作中ジョブ待つ
                this.WaitRunningZero();
            }

            if (throwException)
            {
                this.ThrowCachedException();
            }
            this.Dispose();
        }
        /// <summary>
        /// Runs WaitExit on a thread-pool task so the caller does not block; the callback gets null
        /// when it ends without error and the errors otherwise.
        /// </summary>
        public void OnExit(Action<AggregateException> callbackAction)
        {
            Task.Run(() =>
            {
                try
                {
                    this.WaitExit();
                    callbackAction?.Invoke(null);
                }
                catch (AggregateException aggregateException)
                {
                    callbackAction?.Invoke(aggregateException);
                }
                catch (Exception exception)
                {
                    // A manager cancel reason is not an AggregateException, so it is wrapped.
                    callbackAction?.Invoke(new AggregateException(exception));
                }
            });
        }
        public bool Add(IJob job)
        {
            this.Start();
            // Jobs are refused after cancellation, after CompleteAdding, and when the job queue
            // was never created.
            if (this.CancellationToken.IsCancellationRequested || (this._jobQueue?.IsAddingCompleted ?? true))
            {
                return false;
            }
            // ジョブ追加
            try
            {
                // The key is recorded before the job is queued, so a worker that takes an older
                // job with the same key already sees this one.
                this.AddJobKey(job);
                // Blocks while the bounded queue is full; cancellation during that wait, or a
                // queue completed meanwhile, is caught below and reported as false.
                this._jobQueue.Add(job, this.CancellationToken);
                return true;
            }
            catch (InvalidOperationException)
            {
                // 無視
                return false;
            }
            catch (OperationCanceledException)
            {
                // 無視
                return false;
            }
        }
        public bool Add<TResult>(Func<TResult> jobFunc, Action<JobResult<TResult>> handler)
        {
            return Add(Job.Create(jobFunc, handler));
        }
        public bool Add(Action jobFunc, Action<JobResult> handler)
        {
            return Add(Job.Create(jobFunc, handler));
        }
        public bool Add(Action jobFunc)
        {
            return Add(Job.Create(jobFunc, (_) => { }));
        }
        public TResult Execute<TResult>(Func<TResult> jobFunc)
        {
            return Execute(new SyncJob<TResult>(jobFunc, this.CancellationToken));
        }
        public void Execute(Action jobFunc)
        {
            Execute(new NoResultSyncJob(jobFunc, this.CancellationToken));
        }
        /// <summary>
        /// Order matters: cancelling first makes the producer and workers stop taking jobs,
        /// completing the queues ends their blocking takes, and only after both have finished are
        /// the queues and the token source disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // 停止
                this._managerCancellationTokenSource?.Cancel();
                // プロデューサーコンシューマー停止
                this._jobQueue?.CompleteAdding();
                this._runningQueue?.CompleteAdding();
                // ジョブ待機
                this._producer?.Wait();
                Task.WaitAll(_consumers.Values.ToArray());
                // 片付け
                this._jobQueue?.Dispose();
                this._jobQueue = null;
                this._runningQueue?.Dispose();
                this._runningQueue = null;
                this._producer?.Dispose();
                this._producer = null;
                // Disposing a linked source also removes its registration on the caller's token.
                this._managerCancellationTokenSource?.Dispose();
                this._managerCancellationTokenSource = null;
            }
        }
        ~JobManagerBase()
        {
            this.Dispose(false);
        }
        public void Cancel()
        {
            // A manager that has not started yet, such as a later step of a chain, is started so
            // that it too is cancelled.
            this.Start();
            this._managerCancellationTokenSource?.Cancel();
            this._jobQueue?.CompleteAdding();
        }
        private void AddJobKey(IJob job)
        {
            if (!string.IsNullOrEmpty(job.JobKey))
            {
                // Assignment overwrites an existing entry: if job X and then job Y are added with
                // key "k", the map holds Y, and a worker that later takes X finds Y there and
                // skips X.
                this._jobKeyList[job.JobKey] = job;
            }
        }
        private void RunProducer()
        {
            this._producer = Task.Run(() =>
            {
                try
                {
                    foreach (var workItem in this._jobQueue.GetConsumingEnumerable(this.CancellationToken))
                    {
                        // PreExecute
                        bool runnable;
                        try
                        {
                            runnable = workItem.PreExecute();
                        }
                        catch (Exception ex) when (!(ex is OperationCanceledException))
                        {
                            // The job is dropped as on false, and its error is collected for Wait.
                            this._exceptions.Add(ex);
                            continue;
                        }
                        // A job whose PreExecute returns false is dropped without running and
                        // without an error.
                        if (runnable)
                        {
                            // Running Queue 作成
                            this.CheckRunningQueue();
                            // Queue に追加
                            this._runningQueue.Add(workItem, this.CancellationToken);
                            // コンシューマー起動
                            this.CheckConsumer();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // 無視
                }
                this._runningQueue?.CompleteAdding();
            });
        }
        private void CheckRunningQueue()
        {
            if (this._runningQueue == null || this._runningQueue.IsCompleted)
            {
                try
                {
                    this._runningQueue?.Dispose();
                }
                catch
                {
                    // 無視
                }
                this._runningQueue = new BlockingCollection<IJob>(new TIProducerConsumerCollection(), this.option.BoundedCapacity);
            }
        }
        private void CheckConsumer()
        {
            lock (this._consumerLockObj)
            {
                // For example, with WorkerCount 4 and one worker alive, three are started; when
                // all four are alive the difference is zero and none are.
                var needConsumerCount = this.option.WorkerCount - this._consumers.Count;
                for (int i = 0; i < needConsumerCount; i++)
                {
                    this.CreateConsumer();
                }
            }
        }
        private void CreateConsumer()
        {
            var task = new Task(() =>
                {
                    try
                    {
                        if (this.CancellationToken.IsCancellationRequested)
                        {
                            return;
                        }
                        IJob job;
                        // runningQueue からひとつ取ってくるが、一定時間ない場合はSpinタイムアウト
                        while (this._runningQueue.TryTake(out job, this.option.WorkerStandByTimeoutMilliseconds, this.CancellationToken))
                        {
                            // The loop runs a job once; only the retry path continues it, running
                            // the same job again.
                            for (; ; )
                            {
                                // 動作停止
                                if (this.CancellationToken.IsCancellationRequested)
                                {
                                    return;
                                }
                                if (!string.IsNullOrEmpty(job.JobKey))
                                {
                                    // A different job under the same key means a newer job
                                    // replaced this one, so it is skipped; this check also runs
                                    // again before each retry.
                                    if (this._jobKeyList.TryGetValue(job.JobKey, out var existItem) && !object.ReferenceEquals(existItem, job))
                                    {
                                        // 上書きされてるので処理しない
                                        break;
                                    }
                                    this._jobKeyList.TryRemove(job.JobKey, out existItem);
                                }
                                // キャンセルされていなければリトライ対象
                                if (!job.CancellationToken.IsCancellationRequested)
                                {
                                    try
                                    {
                                        var result = job.Execute();
                                        // Errors the job reports in its result are collected
                                        // unless HandleException marks them as already handled.
                                        if (result != null && result.Exception != null && !result.HandleException)
                                        {
                                            this._exceptions.Add(result.Exception);
                                        }
                                    }
                                    catch (Exception ex) when (ex is OperationCanceledException || (ex is SQLiteException sqliteEx && sqliteEx.ErrorCode == (int)SQLiteErrorCode.Interrupt))
                                    {
                                        // あえて無視
                                    }
                                    catch (JobRetryException ex)
                                    {
                                        // RetryCount counts retries already made: starting from 0
                                        // with RetryMaxCount 2, the job runs up to three times,
                                        // and the exception from the third run is treated as
                                        // final.
                                        if (job.RetryCount < ex.RetryMaxCount)
                                        {
                                            job.RetryCount++;
                                            continue;
                                        }
                                        else
                                        {
                                            // At the limit the job either cancels the whole
                                            // manager, keeping its inner exception as the first
                                            // cancel reason, or adds the inner exception, or
                                            // itself when it has none, to the collected errors.
                                            if (ex.ThrowJobManagerCancelExceptionIfRetryMax)
                                            {
                                                lock (this._jobManagerCancelExceptionLockObj)
                                                {
                                                    if (this._jobManagerCancelException == null)
                                                    {
                                                        var innerEx = ex.InnerException ?? ex;
                                                        this._jobManagerCancelException = new JobManagerCancelException(innerEx.Message, innerEx);
                                                    }
                                                    // The reason is stored before the token is
                                                    // cancelled; only the first reason is kept, but
                                                    // every such exception cancels.
                                                    this._managerCancellationTokenSource.Cancel();
                                                }
                                            }
                                            else
                                            {
                                                this._exceptions.Add(ex.InnerException ?? ex);
                                            }
                                        }
                                    }
                                    catch (JobManagerCancelException ex)
                                    {
                                        lock (this._jobManagerCancelExceptionLockObj)
                                        {
                                            if (this._jobManagerCancelException == null)
                                            {
                                                this._jobManagerCancelException = ex;
                                            }
                                            this._managerCancellationTokenSource.Cancel();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // 一般エラー
                                        this._exceptions.Add(ex);
                                    }
                                }
                                break;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    finally
                    {
                        Task innerTask;
                        // Removal frees a slot that CheckConsumer counts; inside the task,
                        // CurrentId equals task.Id. A job added while this worker was timing out
                        // found it still counted, so a worker is started for that job here.
                        lock (this._consumerLockObj)
                        {
                            var jobWaiting = !this.CancellationToken.IsCancellationRequested && this._runningQueue.Count > 0;
                            this._consumers.TryRemove(Task.CurrentId.Value, out innerTask);
                            if (jobWaiting)
                            {
                                this.CheckConsumer();
                            }
                        }
                    }
                }, TaskCreationOptions.DenyChildAttach);
            // Registering before Start makes CheckConsumer count the worker at once, so a burst of
            // jobs does not start more than WorkerCount workers.
            this._consumers[task.Id] = task;
            task.Start(TaskScheduler.Default);
        }
        public TResult Execute<TResult>(ISyncJob<TResult> job)
        {
            if (!Add(job))
                throw new OperationCanceledException();
            // A refused job is never run, so OperationCanceledException is thrown instead of
            // reading its result.
            return job.Result;
        }
        public void Execute(ISyncJob job)
        {
            if (!Add(job))
                throw new OperationCanceledException();
            job.Wait();
        }

        /// <summary>
        /// Marker job used only by Wait; its PreExecute returns false, so it never reaches a
        /// worker.
        /// </summary>
        private class WaitJob : Job
        {
            public ManualResetEventSlim wait { get; set; }
            private readonly Action _preExecuteAction;
            public WaitJob(CancellationToken token, Action preExecuteAction)
                : base(null)
            {
                this._preExecuteAction = preExecuteAction;
                this.CancellationToken = token;
                wait = new ManualResetEventSlim();
            }
            public override bool PreExecute()
            {
                this._preExecuteAction();
                wait.Wait(this.CancellationToken);
                return false;
            }
            public override JobResult Execute()
            {
                return null;
            }
            public void Signal()
            {
                this.wait.Set();
            }
        }
    }
}
