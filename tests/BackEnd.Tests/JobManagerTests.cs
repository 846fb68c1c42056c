/*
 * Exercises JobManager and PriorityJobManager. Jobs queued with Add run on workers, and their
 * failures gather in the AggregateException from Wait, while Execute runs a job for the caller and
 * rethrows directly. ProducerGate blocks the manager inside PreExecute so that several jobs can be
 * pending together, which the key-replacement and priority-order tests depend on. Other tests
 * cover retry limits set by JobRetryException, cancellation through JobManagerCancelException, a
 * throwing PreExecute, a worker whose standby time runs out, and SQLite interrupt errors being
 * left out of the report.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Diagnostics;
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
            /// <summary>
            /// Set once PreExecute is running, so Hold can return knowing the manager is held.
            /// </summary>
            private readonly ManualResetEventSlim _entered = new ManualResetEventSlim();
            /// <summary>
            /// Stays unset until Release, which keeps PreExecute waiting.
            /// </summary>
            private readonly ManualResetEventSlim _release = new ManualResetEventSlim();

            public static ProducerGate Hold(IJobManager manager)
            {
                var gate = new ProducerGate();
                manager.Add(gate);
                // Waiting here makes sure jobs added after Hold are queued behind the gate instead
                // of racing it.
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

        private class FailingPreExecute : Job
        {
            public override bool PreExecute()
            {
                // Lets a test check that a PreExecute failure is collected by Wait while later
                // jobs still run.
                throw new InvalidOperationException("pre");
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
                    // Add returns true while the manager accepts work.
                    Assert.True(manager.Add(() => value * 10, result => results.Add(result.Result)));
                }
                manager.Add(() => { throw new InvalidOperationException("failed"); });

                var error = Assert.Throws<AggregateException>(() => manager.Wait());

                // Only the one failing job is reported, unwrapped and with its own exception type.
                Assert.Equal("failed", Assert.IsType<InvalidOperationException>(Assert.Single(error.InnerExceptions)).Message);
                Assert.Equal(new[] { 10, 20, 30, 40, 50 }, results.OrderBy(x => x));
                // This second Wait doesn't throw, so each failure is reported once, by the Wait
                // that first saw it.
                manager.Wait();
            }
        }

        [Fact]
        public void ExecuteReturnsOnCallerAndRefusesAfterCancel()
        {
            using (var manager = new JobManager(2))
            {
                // Execute returns the job's value directly, and an exception thrown in the job
                // comes back as itself, not wrapped in an AggregateException.
                Assert.Equal(42, manager.Execute(() => 6 * 7));
                var error = Assert.Throws<InvalidOperationException>(() => manager.Execute(() => { throw new InvalidOperationException("in job"); }));
                Assert.Equal("in job", error.Message);

                manager.Cancel();

                Assert.False(manager.Add(() => { }));
                // Once cancelled, Add returns false while Execute throws
                // OperationCanceledException.
                Assert.Throws<OperationCanceledException>(() => manager.Execute(() => 1));
            }
        }

        [Fact]
        public void OnlyTheLaterOfTwoPendingJobsWithOneKeyRuns()
        {
            using (var manager = new JobManager(2))
            {
                var ran = new ConcurrentQueue<string>();
                // With the manager held, the three keyed jobs below are pending at the same time;
                // the later job with the same key replaces the earlier one, so "first" never runs.
                var gate = ProducerGate.Hold(manager);
                manager.Add(Job.Create(() => ran.Enqueue("first"), _ => { }, "key"));
                manager.Add(Job.Create(() => ran.Enqueue("second"), _ => { }, "key"));
                manager.Add(Job.Create(() => ran.Enqueue("other"), _ => { }, "other key"));
                gate.Release();

                manager.Wait();

                // Two workers may run the jobs in either order, so the check sorts.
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
                    // RetryMaxCount 3 allows three retries after the first run, 4 runs in all;
                    // after the last run the inner TimeoutException is reported, not the
                    // JobRetryException.
                    throw new JobRetryException("retry", new TimeoutException("inner")) { RetryMaxCount = 3 };
                });

                var error = Assert.Throws<AggregateException>(() => manager.Wait());

                Assert.Equal(4, runs);
                Assert.IsType<TimeoutException>(Assert.Single(error.InnerExceptions));

                var syncRuns = 0;
                // Execute retries too: runs 1 and 2 throw, and run 3 returns 3, within the limit
                // of three.
                Assert.Equal(3, manager.Execute(() => ++syncRuns < 3 ? throw new JobRetryException("retry") { RetryMaxCount = 3 } : syncRuns));
                // Once the limit is used up, Execute throws the inner exception itself.
                Assert.Throws<TimeoutException>(() => manager.Execute<int>(() => throw new JobRetryException("retry", new TimeoutException("inner")) { RetryMaxCount = 1 }));
                // Nothing from these synchronous retries is left over for Wait to report.
                manager.Wait();
            }
        }

        [Fact]
        public void RetryLimitCanCancelTheManager()
        {
            using (var manager = new JobManager(2))
            {
                // ThrowJobManagerCancelExceptionIfRetryMax turns a used-up limit into cancelling
                // the manager: Wait throws JobManagerCancelException wrapping the inner error, and
                // Add is refused afterwards.
                manager.Add(() => { throw new JobRetryException("retry", new TimeoutException("inner")) { RetryMaxCount = 1, ThrowJobManagerCancelExceptionIfRetryMax = true }; });

                var error = Assert.Throws<JobManagerCancelException>(() => manager.Wait());

                Assert.IsType<TimeoutException>(error.InnerException);
                Assert.False(manager.Add(() => { }));
            }
        }

        [Fact]
        public void ManagerCancelReasonReachesWaitExitAndOnExit()
        {
            using (var manager = new JobManager(1))
            {
                manager.Add(() => { throw new JobManagerCancelException("stop", new TimeoutException("inner")); });
                var gate = ProducerGate.Hold(manager);

                // Record.Exception captures the error instead of throwing, so gate.Release below
                // still runs and the held manager can finish.
                var error = Record.Exception(() => manager.WaitExit());
                gate.Release();

                // WaitExit surfaces the JobManagerCancelException itself, not an
                // AggregateException.
                Assert.IsType<TimeoutException>(Assert.IsType<JobManagerCancelException>(error).InnerException);
            }
            var manager2 = new JobManager(1);
            manager2.Add(() => { throw new JobManagerCancelException("stop", new TimeoutException("inner")); });
            AggregateException reported = null;
            var called = new ManualResetEventSlim();
            manager2.OnExit(error =>
            {
                reported = error;
                called.Set();
            });

            Assert.True(called.Wait(TimeSpan.FromSeconds(30)));
            // OnExit gets the same cancel reason, wrapped as the single inner exception of an
            // AggregateException.
            Assert.IsType<JobManagerCancelException>(Assert.Single(reported.InnerExceptions));
        }

        [Fact]
        public void FailingPreExecuteIsReportedAndLaterJobsRun()
        {
            using (var manager = new JobManager(1))
            using (var ran = new ManualResetEventSlim())
            {
                manager.Add(new FailingPreExecute());
                manager.Add(() => ran.Set());

                // The second job running shows that the PreExecute failure didn't stop the
                // manager.
                Assert.True(ran.Wait(TimeSpan.FromSeconds(30)));
                var error = Assert.Throws<AggregateException>(() => manager.Wait());
                Assert.Equal("pre", Assert.Single(error.InnerExceptions).Message);
            }
        }

        [Fact]
        public void JobAddedAsAnIdleWorkerLeavesStillRuns()
        {
            // A standby timeout of 1 ms makes the single idle worker leave almost at once.
            using (var manager = new JobManager(new JobManagerOption { WorkerCount = 1, WorkerStandByTimeoutMilliseconds = 1 }))
            {
                // A thousand rounds raise the chance of adding a job just as the worker is
                // leaving.
                for (var i = 0; i < 1000; i++)
                {
                    using (var ran = new ManualResetEventSlim())
                    {
                        manager.Add(() => ran.Set());
                        Assert.True(ran.Wait(TimeSpan.FromSeconds(30)));
                    }
                    // The next job arrives about when the idle worker's standby time runs out.
                    var until = Stopwatch.GetTimestamp() + Stopwatch.Frequency * (5 + i % 10) / 10000;
                    // Busy-waits rather than sleeping: Stopwatch.Frequency ticks are one second,
                    // so (5 + i % 10) / 10000 of them is 0.5 to 1.4 ms; i = 3 waits 0.8 ms, so the
                    // adds fall on varied sides of the 1 ms timeout.
                    while (Stopwatch.GetTimestamp() < until)
                    {
                    }
                }
            }
        }

        [Fact]
        public void SqliteInterruptIsNotReported()
        {
            using (var manager = new JobManager(2))
            {
                // The Interrupt error is dropped from the report while Busy is kept, so the one
                // reported exception is the Busy one.
                manager.Add(() => { throw new SQLiteException(SQLiteErrorCode.Interrupt, "interrupted"); });
                manager.Add(() => { throw new SQLiteException(SQLiteErrorCode.Busy, "busy"); });

                var error = Assert.Throws<AggregateException>(() => manager.Wait());

                Assert.Equal((int)SQLiteErrorCode.Busy, Assert.IsType<SQLiteException>(Assert.Single(error.InnerExceptions)).ErrorCode);
            }
        }

        [Fact]
        public void PriorityJobManagerRunsHigherPrioritiesFirst()
        {
            // A single worker runs one job at a time, so the queue records the true run order.
            using (var manager = new PriorityJobManager(new JobManagerOption { WorkerCount = 1 }))
            {
                var order = new ConcurrentQueue<string>();
                var gate = ProducerGate.Hold(manager);
                manager.Add(() => order.Enqueue("lowest"), JobPriority.Lowest);
                manager.Add(() => order.Enqueue("normal 1"), JobPriority.Normal);
                // All four were added while the gate held the manager, so they compete by
                // priority: Highest, then the two Normal jobs in the order added, then Lowest.
                manager.Add(() => order.Enqueue("highest"), JobPriority.Highest);
                manager.Add(() => order.Enqueue("normal 2"), JobPriority.Normal);
                gate.Release();

                Assert.Equal(7, manager.Execute(() => 7, JobPriority.Lowest));
                // This check comes right after Execute returns, so the four queued jobs must have
                // run by then.
                Assert.Equal(new[] { "highest", "normal 1", "normal 2", "lowest" }, order);
            }
        }
    }
}
