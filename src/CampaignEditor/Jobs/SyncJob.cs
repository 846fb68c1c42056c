using System;
using System.Data.SQLite;
using System.Threading;

namespace CampaignEditor.Jobs
{
    /// <summary>
    /// Lets a thread queue a job and block until a worker has run it. Errors are carried back to
    /// the waiting thread instead of the worker.
    /// </summary>
    public abstract class SyncJob : Job, ISyncJob
    {
        private readonly CancellationToken _cancellationToken;
        protected IJob _innerJob;
        private readonly ManualResetEventSlim _resetEvent;
        protected Exception resultException;

        public SyncJob(CancellationToken cancellationToken, string jobKey = null, JobPriority priority = JobPriority.Normal) : base(jobKey, priority)
        {
            _cancellationToken = cancellationToken;
            _resetEvent = new ManualResetEventSlim();
        }

        public void Wait()
        {
            // Cancelling the token makes Wait throw OperationCanceledException even if the job
            // never runs.
            _resetEvent.Wait(_cancellationToken);
            if(resultException!=null)
            {
                throw resultException;
            }
        }

        public override JobResult Execute()
        {
            var retrying = false;
            try
            {
                var result = _innerJob.Execute();
                if (result?.Exception != null)
                {
                    throw result.Exception;
                }
                return null;
            }
            catch (JobRetryException ex)
            {
                // Below the limit the worker runs this job again, so the waiter is not released
                // yet. At the limit the waiter gets the underlying error, and the worker sees the
                // request only when it is to cancel the manager.
                retrying = this.RetryCount < ex.RetryMaxCount;
                if (retrying)
                {
                    throw;
                }
                resultException = ex.InnerException ?? ex;
                if (ex.ThrowJobManagerCancelExceptionIfRetryMax)
                {
                    throw;
                }
                return null;
            }
            catch (Exception ex) when (ex is OperationCanceledException || (ex is SQLiteException sqliteEx && sqliteEx.ErrorCode == (int)SQLiteErrorCode.Interrupt) || ex is JobManagerCancelException)
            {
                // Waiters always see cancellation as OperationCanceledException, with the original
                // exception as its inner one.
                resultException = ex is OperationCanceledException ? ex : new OperationCanceledException(ex.Message, ex) ;
                if (ex is JobManagerCancelException)
                {
                    // A manager cancel also goes to the worker loop, as a retry request does; the
                    // other kinds just end this job.
                    throw;
                }
                return null;
            }
            catch (Exception ex)
            {
                resultException = ex;
                return null;
            }
            finally
            {
                // Released by the last attempt, so Wait never hangs once that attempt has started.
                if (!retrying)
                {
                    _resetEvent.Set();
                }
            }
        }
    }

    public class NoResultSyncJob : SyncJob
    {
        public NoResultSyncJob(Action jobAction, CancellationToken cancellationToken, string jobKey = null, JobPriority priority = JobPriority.Normal) : base(cancellationToken, jobKey, priority)
        {
            _innerJob = Job.Create(jobAction, r => { });
        }
    }

    public class SyncJob<TResult> : SyncJob, ISyncJob<TResult>
    {
        private TResult _returnResult;
        public SyncJob(Func<TResult> jobFunc, CancellationToken cancellationToken, string jobKey = null, JobPriority priority = JobPriority.Normal) : base(cancellationToken, jobKey, priority)
        {
            _returnResult = default(TResult);
            _innerJob = Job.Create(jobFunc, ResultHandler);
        }

        public TResult Result
        {
            get
            {
                // Blocks until done and rethrows any stored failure before the value is read.
                Wait();
                return _returnResult;
            }
        }

        private void ResultHandler(JobResult<TResult> result)
        {
            _returnResult = result.Result;
        }
    }
}
