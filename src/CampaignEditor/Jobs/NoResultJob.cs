/*
 * Runs a job's work, stores an ordinary exception in the result instead of throwing it, and then
 * passes the result to the handler. Cancellation, SQLite interrupt, manager cancel and retry
 * exceptions are rethrown to the caller of Execute, and the handler is not called for them.
 * NoResultJob wraps an Action, while Job<TResult> wraps a Func and also stores its return value.
 */
using System;
using System.Data.SQLite;
using System.Threading;

namespace CampaignEditor.Jobs
{
    public class NoResultJob : Job
    {
        private readonly Action _jobFunc;
        private readonly Action<JobResult> _resultHandler;

        public NoResultJob(Action jobFunc, Action<JobResult> resultHandler, string jobKey = null, JobPriority priority = JobPriority.Normal) : base(jobKey, priority)
        {
            _jobFunc = jobFunc;
            _resultHandler = resultHandler;
        }

        public override JobResult Execute()
        {
            var result = new JobResult();
            // When already cancelled, returns an empty result without running the work or calling
            // the handler.
            if (this.CancellationToken.IsCancellationRequested)
            {
                return result;
            }

            try
            {
                _jobFunc();
            }
            catch (Exception ex) when(ex is OperationCanceledException || (ex is SQLiteException sqliteEx && sqliteEx.ErrorCode == (int)SQLiteErrorCode.Interrupt) || ex is JobManagerCancelException || ex is JobRetryException)
            {
                // Rethrown with its stack trace intact; the handler is skipped.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is stored, and the handler still runs with it.
                result.Exception = ex;
            }
            // The handler runs on the thread calling Execute, and an exception it throws
            // propagates from Execute.
            _resultHandler(result);

            return result;
        }
    }

    public class Job<TResult> : Job, IJob<TResult>
    {
        private readonly Func<TResult> _jobFunc;
        /// <summary>
        /// Public field that SetResultHandler can also replace.
        /// </summary>
        public Action<JobResult<TResult>> _resultHandler;

        public Job(Func<TResult> jobFunc, Action<JobResult<TResult>> resultHandler,  string jobKey = null, JobPriority priority = JobPriority.Normal) : base(jobKey, priority)
        {
            _jobFunc = jobFunc;
            _resultHandler = resultHandler;
        }

        /// <summary>
        /// Explicit interface member that exposes the wrapped function.
        /// </summary>
        Func<TResult> IJob<TResult>.Func => _jobFunc;
        public override JobResult Execute()
        {
            var result = new JobResult<TResult>();
            if (this.CancellationToken.IsCancellationRequested)
            {
                return result;
            }
            try
            {
                result.Result = _jobFunc();
            }
            catch (Exception ex) when (ex is OperationCanceledException || (ex is SQLiteException sqliteEx && sqliteEx.ErrorCode == (int)SQLiteErrorCode.Interrupt) || ex is JobManagerCancelException || ex is JobRetryException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.Exception = ex;
            }
            _resultHandler(result);

            return result;
        }

        /// <summary>
        /// Replaces the handler; Execute calls whichever handler is set at that moment.
        /// </summary>
        internal void SetResultHandler(Action<JobResult<TResult>> handler)
        {
            _resultHandler = handler;
        }
    }
}
