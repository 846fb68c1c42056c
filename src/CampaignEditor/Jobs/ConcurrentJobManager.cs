/*
 * Runs chains of up to five dependent jobs across a linked list of job managers, queuing stage n
 * on the manager at position n when the result of stage n-1 arrives. The first manager gets the
 * first stage and every single-job call; later managers come from the options or are appended on
 * demand with the default option. Chains are built backwards: each Chain call wraps the next
 * stage's link into a handler that queues a job on that link's manager, stepping one node back per
 * stage. Wait, WaitExit, OnExit and Cancel visit every manager and merge their
 * AggregateExceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CampaignEditor.Jobs
{
    /// <summary>
    /// Uses JobManager for the managers built from options.
    /// </summary>
    public class ConcurrentJobManager : ConcurrentJobManager<JobManager>
    {
        public ConcurrentJobManager(params JobManagerOption[] options) : base(options)
        {
        }
        public ConcurrentJobManager(JobManagerOption[] options,JobManagerOption defaultOption) : base(options, defaultOption)
        {
        }
    }
    /// <summary>
    /// Uses PriorityJobManager for the managers built from options; managers appended later for
    /// deeper chains are still plain JobManager.
    /// </summary>
    public class PriorityConcurrentJobManager : ConcurrentJobManager<PriorityJobManager>
    {
        public PriorityConcurrentJobManager(params JobManagerOption[] options) : base(options)
        {
        }
        public PriorityConcurrentJobManager(JobManagerOption[] options, JobManagerOption defaultOption) : base(options, defaultOption)
        {
        }
    }

    public class ConcurrentJobManager<TJobManager> : IConcurrentJobManager where TJobManager: JobManagerBase, IJobManager, new()
    {
        /// <summary>
        /// One link of a chain: the manager that runs the next stage and the handler that receives
        /// this stage's result.
        /// </summary>
        private class ChainHandler<T>
        {
            public LinkedListNode<IJobManager> JobManagerNode { get; set; }
            public Action<JobResult<T>> resultHandler { get; set; }
        }

        /// <summary>
        /// Managers in stage order; the node at position d runs stage d of a chain.
        /// </summary>
        private LinkedList<IJobManager> _jobManagers;
        private JobManagerOption _defaultOption;
        /// <summary>
        /// Also the head of _jobManagers; first stages and direct Add and Execute calls go here.
        /// </summary>
        private TJobManager _first;
        public ConcurrentJobManager(params JobManagerOption[] options) : this(options, null)
        {
        }
        public ConcurrentJobManager(JobManagerOption[] options, JobManagerOption defaultOption)
        {
            _jobManagers = new LinkedList<IJobManager>();
            _first = new TJobManager();
            // With no options the first manager is given the default option; if that is also null,
            // JobManagerBase creates a default option on first read.
            _first.Init(options.Length > 0 ? options[0] : defaultOption);
            _jobManagers.AddFirst(_first);
            // The default option falls back to the first option and configures every manager that
            // GetJobManagerNode appends later.
            _defaultOption = defaultOption ?? options?.FirstOrDefault();
            // Options after the first each get their own manager, appended in order.
            for (var i = 1;i < options?.Length;i++)
            {
                var mgr = new TJobManager();
                mgr.Init(options[i]);
                _jobManagers.AddLast(mgr);
            }
        }

        private IJobManager NextJobManager(IJobManager mgr)
        {
            return mgr;
        }
        public void Dispose()
        {
            foreach(var x in _jobManagers)
            {
                x.Dispose();
            }
        }

        /// <summary>
        /// Returns the node for the last stage of a chain of the given length, appending JobManager
        /// instances with the default option while the list is too short. Example: depth 3 with one
        /// manager takes two steps, appending two managers, and returns the third node.
        /// </summary>
        private LinkedListNode<IJobManager> GetJobManagerNode(int depth)
        {
            // A chain needs at least two stages, because stage one always runs on _first.
            if (depth < 2)
            {
                throw new ArgumentException("2以上が必要です", nameof(depth));
            }
            var node = _jobManagers.First;
            for (var i = 0; i < depth - 1; i++)
            {
                node = node.Next ?? _jobManagers.AddAfter(node, new JobManager(_defaultOption));
            }
            return node;
        }
        /// <summary>
        /// Turns a final action into a two-stage chain whose last step returns true to a handler
        /// that does nothing.
        /// </summary>
        private ChainHandler<T1> Chain<T1>(Action<JobResult<T1>> nextJobFunc, int depth)
        {
            return Chain(new Func<JobResult<T1>, bool>(arg =>
            {
                nextJobFunc(arg);
                return true;
            }), new Action<JobResult<bool>>(_ => { }), depth);
        }

        /// <summary>
        /// Builds the innermost link, binding the caller's result handler to the manager at depth;
        /// each enclosing Chain call then steps one node back.
        /// </summary>
        private ChainHandler<T1> Chain<T1, T2>(Func<JobResult<T1>, T2> nextJobFunc, Action<JobResult<T2>> resultHandler, int depth)
        {
            return Chain(nextJobFunc, new ChainHandler<T2>()
            {
                resultHandler = resultHandler,
                JobManagerNode = GetJobManagerNode(depth)
            });
        }
        /// <summary>
        /// Wraps a link into one for the previous stage: when that stage's result arrives, a Job
        /// running nextJobFunc on it is queued on the link's manager. Example with three stages:
        /// the innermost link is on node 3, and the job3 wrapper it returns points at node 2; the
        /// job2 wrapper queues on node 2 and points at node 1, which is _first.
        /// </summary>
        private ChainHandler<T1> Chain<T1, T2>(Func<JobResult<T1>, T2> nextJobFunc, ChainHandler<T2> handler)
        {
            var mgr = handler.JobManagerNode.Value;
            var nextMgrNode = handler.JobManagerNode.Previous;
            // Copied to a local so the lambda captures the handler as it was when the chain was
            // built.
            var resultHandlerKeep = handler.resultHandler;
            return new ChainHandler<T1>
            {
                resultHandler = beforeResult =>
                {
                    mgr.Add(
                        new Job<T2>(
                            () => nextJobFunc(beforeResult),
                            resultHandlerKeep)
                    );
                },
                JobManagerNode = nextMgrNode
            };
        }

        /// <summary>
        /// The link's node is not read here; the first stage always goes to _first, which is the
        /// node every chain steps back to.
        /// </summary>
        private void Add<T>(Func<T> nextJobFunc, ChainHandler<T> handler)
        {
            _first.Add(nextJobFunc, handler.resultHandler);
        }

        /// <summary>
        /// job2 runs on the second manager with job1's result, and resultHandler receives job2's
        /// result.
        /// </summary>
        public void Add<T1, T2>(Func<T1> job1, Func<JobResult<T1>, T2> job2, Action<JobResult<T2>> resultHandler)
        {
            Add(job1
                , Chain(job2, resultHandler, 2)
                );
        }
        public void Add<T1, T2, T3>(Func<T1> job1, Func<JobResult<T1>, T2> job2, Func<JobResult<T2>, T3> job3, Action<JobResult<T3>> resultHandler)
        {
            Add(job1
                , Chain(job2
                    , Chain(job3
                        , resultHandler, 3)
                    )
                );
        }
        public void Add<T1, T2, T3, T4>(Func<T1> job1, Func<JobResult<T1>, T2> job2, Func<JobResult<T2>, T3> job3, Func<JobResult<T3>, T4> job4, Action<JobResult<T4>> resultHandler)
        {
            Add(job1
                , Chain(job2
                    , Chain(job3
                        , Chain(job4
                            , resultHandler, 4))
                        )
                );
        }

        public void Add<T1, T2, T3, T4, T5>(Func<T1> job1, Func<JobResult<T1>, T2> job2, Func<JobResult<T2>, T3> job3, Func<JobResult<T3>, T4> job4, Func<JobResult<T4>, T5> job5, Action<JobResult<T5>> resultHandler)
        {
            Add(job1
                , Chain(job2
                    , Chain(job3
                        , Chain(job4
                            , Chain(job5
                                , resultHandler, 5))
                            )
                        )
                );
        }
        /// <summary>
        /// The first function runs on the first manager and job2 runs on the second manager with
        /// its result; nothing follows job2.
        /// </summary>
        public void AddWithoutHandler<T1>(Func<T1> lynksCall, Action<JobResult<T1>> job2)
        {
            Add(lynksCall
                , Chain(job2, 2));
        }

        /// <summary>
        /// Single jobs bypass chaining and go to the first manager.
        /// </summary>
        public bool Add(IJob job)
        {
            return _first.Add(job);
        }
        public bool Add<TResult>(Func<TResult> jobFunc, Action<JobResult<TResult>> handler)
        {
            return _first.Add<TResult>(jobFunc, handler);
        }

        public bool Add(Action jobFunc, Action<JobResult> handler)
        {
            return _first.Add(jobFunc, handler);
        }
        public bool Add(Action jobFunc)
        {
            return _first.Add(jobFunc);
        }

        /// <summary>
        /// Runs through the first manager only.
        /// </summary>
        public TResult Execute<TResult>(Func<TResult> jobFunc)
        {
            return _first.Execute(jobFunc);
        }
        public void Execute(Action jobFunc)
        {
            _first.Execute(jobFunc);
        }

        public bool Wait()
        {
            return Wait(true, true);
        }
        /// <summary>
        /// Every manager is waited on even after one throws, and their AggregateExceptions are
        /// wrapped into one thrown at the end; the result is true if any manager returned true.
        /// </summary>
        public bool Wait(bool throwException, bool clearExceptions)
        {
            var exceptions = new List<AggregateException>();
            var result = false;
            foreach (var jobManager in _jobManagers)
            {
                try
                {
                    result |= jobManager.Wait(throwException, clearExceptions);
                }
                catch(AggregateException ex)
                {
                    exceptions.Add(ex);
                }
            }
            if (exceptions.Count > 0)
            {
                throw new AggregateException(exceptions);
            }
            return result;
        }
        /// <summary>
        /// Collects errors across all managers in the same way as Wait.
        /// </summary>
        public void WaitExit()
        {
            var list = new List<AggregateException>();
            foreach (var jobManager in _jobManagers)
            {
                try
                {
                    jobManager.WaitExit();
                }
                catch (AggregateException ex)
                {
                    list.Add(ex);
                }
            }
            if (list.Count > 0)
            {
                throw new AggregateException(list);
            }
        }

        /// <summary>
        /// Registers on the first manager only; each later manager is registered once the one
        /// before it exits.
        /// </summary>
        public void OnExit(Action<AggregateException> callbackAction)
        {
            OnExit(new List<AggregateException>(), _jobManagers?.First, callbackAction);
        }

        /// <summary>
        /// Walks the managers one exit at a time, keeping each non-null exception, and after the
        /// last manager calls the callback with all collected exceptions, or null if there were
        /// none.
        /// </summary>
        private void OnExit(List<AggregateException> exceptionList, LinkedListNode<IJobManager> target, Action<AggregateException> callbackAction)
        {
            if (target?.Value == null)
            {
                return;
            }
            target.Value?.OnExit(aggregateException =>
            {
                if (aggregateException != null)
                {
                    exceptionList.Add(aggregateException);
                }

                // Node identity ends the recursion at the last manager.
                if (target == _jobManagers.Last)
                {
                    callbackAction(exceptionList.Count > 0 ? new AggregateException(exceptionList) : null);
                    return;
                }

                OnExit(exceptionList, target.Next, callbackAction);
            });
        }

        /// <summary>
        /// Cancels every manager in list order.
        /// </summary>
        public void Cancel()
        {
            foreach(var x in _jobManagers)
            {
                x.Cancel();
            }
        }
    }
}
