/*
 * Exercises ConcurrentJobManager and PriorityConcurrentJobManager, which run chains of delegates
 * where each step receives the previous step's JobResult and the last step consumes it. The tests
 * check that values pass through chains of four and six steps and through AddWithoutHandler, and
 * that an exception in a middle step comes out of Wait as an AggregateException. They also check
 * that OnExit callbacks fire once a manager has finished, with or without errors, and that Cancel
 * makes later Add calls return false.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using CampaignEditor.Jobs;
using Xunit;

namespace BackEnd.Tests
{
    public class ConcurrentJobManagerTests
    {
        [Fact]
        public void ChainHandsEachResultToTheNextStep()
        {
            using (var manager = new ConcurrentJobManager(new JobManagerOption { WorkerCount = 2 }))
            {
                var results = new ConcurrentBag<string>();
                // Each chain turns i into i * 10 and then into text, so 3 becomes 30 and then
                // "item 30"; with two workers the bag order varies, so the assertion sorts.
                for (var i = 1; i <= 4; i++)
                {
                    // The for variable is shared by every closure, so without this copy the chains
                    // could all see its final value of 5.
                    var value = i;
                    manager.Add(() => value, first => first.Result * 10, second => "item " + second.Result, third => results.Add(third.Result));
                }
                var fiveSteps = new ConcurrentBag<int>();
                // Four increments after the initial 1 give 5, which reaches the sink exactly once.
                manager.Add(() => 1, r => r.Result + 1, r => r.Result + 1, r => r.Result + 1, r => r.Result + 1, r => fiveSteps.Add(r.Result));
                var withoutHandler = new ConcurrentBag<int>();
                manager.AddWithoutHandler(() => 3, r => withoutHandler.Add(r.Result));

                manager.Wait();

                Assert.Equal(new[] { "item 10", "item 20", "item 30", "item 40" }, results.OrderBy(x => x));
                Assert.Equal(new[] { 5 }, fiveSteps);
                Assert.Equal(new[] { 3 }, withoutHandler);
            }
        }

        [Fact]
        public void FailingStepReachesWait()
        {
            using (var manager = new ConcurrentJobManager(new JobManagerOption()))
            {
                // The explicit Func type fixes the step's result type as int, which a lambda that
                // only throws can't supply.
                manager.Add(() => 1, new Func<JobResult<int>, int>(_ => { throw new InvalidOperationException("step 2"); }), _ => { });

                var error = Assert.Throws<AggregateException>(() => manager.Wait());

                // Flatten unwraps nested AggregateExceptions, so the check holds however deep the
                // step's failure was wrapped; exactly one failure is expected.
                Assert.Equal("step 2", Assert.Single(error.Flatten().InnerExceptions).Message);
            }
        }

        [Fact]
        public void OnExitCallsBackAfterTheLastManagerEnded()
        {
            var results = new ConcurrentBag<int>();
            var succeeded = new ManualResetEventSlim();
            var failed = new ManualResetEventSlim();
            AggregateException reported = null;
            var countAtExit = -1;
            // Not disposed here; completion is observed only through OnExit, never through Wait.
            var manager = new ConcurrentJobManager(new JobManagerOption());
            for (var i = 0; i < 3; i++)
            {
                manager.Add(() => 1, r => r.Result + 1, r => results.Add(r.Result));
            }
            // The callback records how many results exist when it fires; the later assertion of 3
            // shows it runs only after every chain has finished, and a null argument means nothing
            // failed.
            manager.OnExit(error =>
            {
                reported = error;
                countAtExit = results.Count;
                succeeded.Set();
            });
            var failing = new ConcurrentJobManager(new JobManagerOption());
            failing.Add(() => 1, new Func<JobResult<int>, int>(_ => { throw new InvalidOperationException("step 2"); }), _ => { });
            AggregateException failure = null;
            failing.OnExit(error =>
            {
                failure = error;
                failed.Set();
            });

            // The timeouts keep the test from hanging if a callback never fires.
            Assert.True(succeeded.Wait(TimeSpan.FromSeconds(30)));
            Assert.Null(reported);
            Assert.Equal(3, countAtExit);
            Assert.True(failed.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal("step 2", failure.Flatten().InnerExceptions.Single().Message);
        }

        [Fact]
        public void CancelStopsManagersThatHaveNotStartedYet()
        {
            using (var manager = new ConcurrentJobManager(new JobManagerOption()))
            {
                manager.Add(() => 1, r => r.Result + 1, _ => { });

                manager.Cancel();

                // After Cancel, Add reports refusal by returning false rather than by throwing.
                Assert.False(manager.Add(() => { }));
            }
        }

        [Fact]
        public void PriorityConcurrentJobManagerRunsAChain()
        {
            using (var manager = new PriorityConcurrentJobManager(new JobManagerOption { WorkerCount = 2 }))
            {
                var results = new ConcurrentBag<string>();
                manager.Add(() => "a", r => r.Result + "b", r => results.Add(r.Result));
                manager.Add(() => "c", r => r.Result + "d", r => results.Add(r.Result));

                manager.Wait();

                // Two workers may finish the chains in either order, so the results are sorted
                // before comparing.
                Assert.Equal(new[] { "ab", "cd" }, results.OrderBy(x => x));
            }
        }
    }
}
