using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using CampaignEditor.Jobs;
using Xunit;

namespace BackEnd.Tests
{
    public class JobManagerTests
    {
        /// <summary>
        /// Holds the manager's producer in PreExecute, so jobs added meanwhile stay pending together.
        /// </summary>
        private class ProducerGate : Job
        {
            private readonly ManualResetEventSlim _entered = new ManualResetEventSlim();
            private readonly ManualResetEventSlim _release = new ManualResetEventSlim();

            public static ProducerGate Hold(IJobManager manager)
            {
                var gate = new ProducerGate();
                manager.Add(gate);
                gate._entered.Wait();
                return gate;
            }

            public void Release()
            {
                this._release.Set();
            }

            public override bool PreExecute()
            {
                this._entered.Set();
                this._release.Wait();
                return false;
            }

            public override JobResult Execute()
            {
                return null;
            }
        }

        [Fact]
        public void AddedJobsRunAndWaitReportsFailuresOnce()
        {
            using (var manager = new JobManager(2))
            {
                var results = new ConcurrentBag<int>();
                for (var i = 1; i <= 5; i++)
                {
                    var value = i;
                    Assert.True(manager.Add(() => value * 10, result => results.Add(result.Result)));
                }
                manager.Add(() => { throw new InvalidOperationException("failed"); });

                var error = Assert.Throws<AggregateException>(() => manager.Wait());

                Assert.Equal("failed", Assert.IsType<InvalidOperationException>(Assert.Single(error.InnerExceptions)).Message);
                Assert.Equal(new[] { 10, 20, 30, 40, 50 }, results.OrderBy(x => x));
                manager.Wait();
            }
        }

        [Fact]
        public void ExecuteReturnsOnCallerAndRefusesAfterCancel()
        {
            using (var manager = new JobManager(2))
            {
                Assert.Equal(42, manager.Execute(() => 6 * 7));
                var error = Assert.Throws<InvalidOperationException>(() => manager.Execute(() => { throw new InvalidOperationException("in job"); }));
                Assert.Equal("in job", error.Message);

                manager.Cancel();

                Assert.False(manager.Add(() => { }));
                Assert.Throws<OperationCanceledException>(() => manager.Execute(() => 1));
            }
        }

        [Fact]
        public void OnlyTheLaterOfTwoPendingJobsWithOneKeyRuns()
        {
            using (var manager = new JobManager(2))
            {
                var ran = new ConcurrentQueue<string>();
                var gate = ProducerGate.Hold(manager);
                manager.Add(Job.Create(() => ran.Enqueue("first"), _ => { }, "key"));
                manager.Add(Job.Create(() => ran.Enqueue("second"), _ => { }, "key"));
                manager.Add(Job.Create(() => ran.Enqueue("other"), _ => { }, "other key"));
                gate.Release();

                manager.Wait();

                Assert.Equal(new[] { "other", "second" }, ran.OrderBy(x => x));
            }
        }

        [Fact]
        public void RetriedJobRunsUpToItsLimitThenReportsItsInnerException()
        {
            using (var manager = new JobManager(2))
            {
                var runs = 0;
                manager.Add(() =>
                {
                    Interlocked.Increment(ref runs);
                    throw new JobRetryException("retry", new TimeoutException("inner")) { RetryMaxCount = 3 };
                });

                var error = Assert.Throws<AggregateException>(() => manager.Wait());

                Assert.Equal(4, runs);
                Assert.IsType<TimeoutException>(Assert.Single(error.InnerExceptions));
            }
        }

        [Fact]
        public void RetryLimitCanCancelTheManager()
        {
            using (var manager = new JobManager(2))
            {
                manager.Add(() => { throw new JobRetryException("retry", new TimeoutException("inner")) { RetryMaxCount = 1, ThrowJobManagerCancelExceptionIfRetryMax = true }; });

                var error = Assert.Throws<JobManagerCancelException>(() => manager.Wait());

                Assert.IsType<TimeoutException>(error.InnerException);
                Assert.False(manager.Add(() => { }));
            }
        }

        [Fact]
        public void SqliteInterruptIsNotReported()
        {
            using (var manager = new JobManager(2))
            {
                manager.Add(() => { throw new SQLiteException(SQLiteErrorCode.Interrupt, "interrupted"); });
                manager.Add(() => { throw new SQLiteException(SQLiteErrorCode.Busy, "busy"); });

                var error = Assert.Throws<AggregateException>(() => manager.Wait());

                Assert.Equal((int)SQLiteErrorCode.Busy, Assert.IsType<SQLiteException>(Assert.Single(error.InnerExceptions)).ErrorCode);
            }
        }

        [Fact]
        public void PriorityJobManagerRunsHigherPrioritiesFirst()
        {
            using (var manager = new PriorityJobManager(new JobManagerOption { WorkerCount = 1 }))
            {
                var order = new ConcurrentQueue<string>();
                var gate = ProducerGate.Hold(manager);
                manager.Add(() => order.Enqueue("lowest"), JobPriority.Lowest);
                manager.Add(() => order.Enqueue("normal 1"), JobPriority.Normal);
                manager.Add(() => order.Enqueue("highest"), JobPriority.Highest);
                manager.Add(() => order.Enqueue("normal 2"), JobPriority.Normal);
                gate.Release();

                Assert.Equal(7, manager.Execute(() => 7, JobPriority.Lowest));
                Assert.Equal(new[] { "highest", "normal 1", "normal 2", "lowest" }, order);
            }
        }
    }
}
