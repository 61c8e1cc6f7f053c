/*
 * xUnit tests of the rules the task framework keeps: where the work runs, how progress is counted,
 * how cancel and exceptions set the status, and when Completed handlers run. They also check how
 * multi, parallel, scheduled and dummy tasks judge their children. Tasks are built from delegates,
 * mostly through Work. Short sleeps only widen races, and the checks read status, error text and
 * counters.
 */
using System;
using System.Threading;
using Syromex.UpgradeWrap.Tasks;
using Xunit;

namespace UpgradeWrap.Tests
{
    public class TaskFrameworkTests
    {
        /// <summary>
        /// Wraps a parameterless predicate as an AsyncTask whose work ignores the task and state
        /// arguments; the bool returned becomes the task's success.
        /// </summary>
        static AsyncTask Work(Func<bool> work)
        {
            return new AsyncTask((task, state) => work(), null);
        }

        [Fact]
        public void AsyncTaskRunsWorkOnThePoolAndSynchronously()
        {
            int workerThread = 0;
            var pooled = new AsyncTask((task, state) => { workerThread = Thread.CurrentThread.ManagedThreadId; return (int)state == 7; }, null);
            // Start(false, 7) queues the work on the pool with 7 as its state. Start returns true
            // while the work may still be running, so WaitDone gives the real outcome.
            Assert.True(pooled.Start(false, 7));
            Assert.True(pooled.WaitDone(5000));
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, workerThread);
            // A successful task ends at 100 percent even though its work never reported progress.
            Assert.Equal(100, pooled.LastPercent);

            var synchronous = new AsyncTask((task, state) => { workerThread = Thread.CurrentThread.ManagedThreadId; return false; }, null);
            // Start(true) runs the work on the calling thread and returns its outcome, so false
            // means the work failed.
            Assert.False(synchronous.Start(true));
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, workerThread);
            Assert.True(synchronous.IsCompleted);
            Assert.Equal(TaskCompletedStatus.Failed, synchronous.CompletedStatus);
        }

        [Fact]
        public void ProgressGoesInStepsAndFollowsAChildTask()
        {
            var child = new AsyncTask((task, state) => true, null);
            var percents = new System.Collections.Generic.List<int>();
            var parent = new AsyncTask((task, state) =>
            {
                var self = (AsyncTask)task;
                self.StepCount = 2;
                self.IncStep();
                return self.ExecuteTask(child);
            }, null);
            parent.ProgressChanged += (sender, e) => percents.Add(e.ProgressPercentage);
            Assert.True(parent.Start(true));
            // StepCount 2 splits the range in halves: 0 at the start, 50 after IncStep, then the
            // child's own 0 and 100 mapped into the second half as 50 and 100.
            Assert.Equal(new[] { 0, 50, 50, 100 }, percents.ToArray());
            Assert.True(child.IsSuccessCompleted);
        }

        [Fact]
        public void CancellingAChildTaskCancelsTheParentAndAProgressHandlerCanCancel()
        {
            var child = new AsyncTask((task, state) => true, null);
            // The handler cancels the child at its first progress report, before its work result
            // can count.
            child.ProgressChanged += (sender, e) => e.Cancel = true;
            var parent = new AsyncTask((task, state) => ((AsyncTask)task).ExecuteTask(child), null);
            // ExecuteTask returns false for the cancelled child, and the parent ends Cancelled,
            // not Failed.
            Assert.False(parent.Start(true));
            Assert.True(child.IsCancelled);
            Assert.Equal(TaskCompletedStatus.Cancelled, parent.CompletedStatus);
        }

        [Fact]
        public void CancellingBeforeStartCompletesTheTaskAsCancelled()
        {
            bool ran = false;
            var task = Work(() => ran = true);
            AsyncTaskCompletedEventArgs args = null;
            task.Completed += (sender, e) => args = e;
            // Cancel on a task that was never started still completes it: WaitDone returns false,
            // the handler sees Cancelled, and the work never runs.
            task.Cancel();
            Assert.False(task.WaitDone(5000));
            Assert.True(task.IsCompleted);
            Assert.Equal(TaskCompletedStatus.Cancelled, args.Status);
            Assert.True(args.Cancelled);
            Assert.False(ran);
        }

        [Fact]
        public void AnExceptionInTheWorkFailsTheTaskWithItsMessage()
        {
            var task = Work(() => { throw new InvalidOperationException("disk full"); });
            Assert.False(task.Start(true));
            Assert.Equal(TaskCompletedStatus.Failed, task.CompletedStatus);
            Assert.Equal("disk full", task.ErrorText);
            Assert.IsType<InvalidOperationException>(task.Error);
        }

        [Fact]
        public void CompletedHandlersRunOnceAndBeforeWaitDoneReturns()
        {
            var gate = new ManualResetEvent(false);
            int early = 0, late = 0;
            // The work blocks on gate so the handler below is surely subscribed before completion.
            var task = Work(() => gate.WaitOne());
            // The 200 ms sleep checks that WaitDone does not return until handlers have finished.
            task.Completed += (sender, e) => { Thread.Sleep(200); early++; };
            task.Start();
            gate.Set();
            Assert.True(task.WaitDone(5000));
            Assert.Equal(1, early);

            // Subscribing after completion calls the new handler at once with the stored Success
            // args, and the earlier handler does not run again.
            task.Completed += (sender, e) => { late++; Assert.Equal(TaskCompletedStatus.Success, e.Status); };
            Assert.Equal(1, late);
            Assert.Equal(1, early);
        }

        [Fact]
        public void MultiAsyncTaskRunsTasksInOrderAndTakesTheFirstFailure()
        {
            var order = new System.Collections.Generic.List<int>();
            var items = 0;
            var all = new MultiAsyncTask(null, (sender, e) => items++, null);
            all.Add(Work(() => { order.Add(1); return true; }));
            var failing = new AsyncTask((task, state) => { order.Add(2); ((AsyncTask)task).ErrorText = "no space"; return false; }, null);
            all.Add(failing);
            all.Add(Work(() => { order.Add(3); return true; }));
            // One failure does not stop the batch: all three children run in order, the item
            // handler runs once per child, and the failing child's text and the Failed status
            // become the batch's.
            Assert.False(all.Start(true));
            Assert.Equal(new[] { 1, 2, 3 }, order.ToArray());
            Assert.Equal(3, items);
            Assert.Equal("no space", all.ErrorText);
            Assert.Equal(TaskCompletedStatus.Failed, all.CompletedStatus);

            var handlerFails = Work(() => true);
            // An exception thrown by a child's Completed handler also fails the batch, and its
            // message becomes the batch's ErrorText.
            handlerFails.Completed += (sender, e) => { throw new InvalidOperationException("handler failed"); };
            var batch = new MultiAsyncTask(null, null);
            batch.Add(handlerFails);
            Assert.False(batch.Start(true));
            Assert.Equal("handler failed", batch.ErrorText);
        }

        [Fact]
        public void ParallelAsyncTaskJudgesAllOrTheFirstTask()
        {
            var slow = new ManualResetEvent(false);
            Func<AsyncTask> fast = () => { var t = Work(() => true); t.Start(); return t; };

            var ok = fast();
            var failed = Work(() => false);
            failed.Start();
            // With ParallelResult.All, one failed task makes the whole false, while two successes
            // make it true.
            Assert.False(new ParallelAsyncTask(new IAsyncTask[] { ok, failed }, ParallelAsyncTask.ParallelResult.All, null, null, null).WaitDone(5000));
            Assert.True(new ParallelAsyncTask(new IAsyncTask[] { fast(), fast() }, ParallelAsyncTask.ParallelResult.All, null, null, null).WaitDone(5000));

            var first = fast();
            var blocked = Work(() => slow.WaitOne());
            blocked.Start();
            // OneSuccess judges by the task passed as the fourth argument: naming the fast task
            // succeeds although the other is still blocked.
            var oneSuccess = new ParallelAsyncTask(new IAsyncTask[] { blocked, first }, ParallelAsyncTask.ParallelResult.OneSuccess, first, null, null);
            Assert.True(oneSuccess.WaitDone(5000));

            var other = fast();
            // Naming the blocked task instead leaves the wait to run out its 5000 ms and return
            // false.
            var judged = new ParallelAsyncTask(new IAsyncTask[] { blocked, other }, ParallelAsyncTask.ParallelResult.OneSuccess, blocked, null, null);
            Assert.False(judged.WaitDone(5000));

            // With OneFailure, the wait succeeds without the blocked task finishing.
            var withoutFailure = new ParallelAsyncTask(new IAsyncTask[] { blocked, fast() }, ParallelAsyncTask.ParallelResult.OneFailure, blocked, null, null);
            Assert.True(withoutFailure.WaitDone(5000));
            // Releasing the gate lets the blocked task end so its pool thread is freed.
            slow.Set();
        }

        [Fact]
        public void TheSchedulerNeverRunsMoreThanItsMaximum()
        {
            // Enough pool threads are made ready up front so that the limit of 2 comes from the
            // scheduler, not from a slow-growing pool.
            ThreadPool.SetMinThreads(8, 8);
            var scheduler = new AsyncTaskParallelScheduler(2);
            int running = 0, most = 0;
            var tasks = new AsyncTask[6];
            for (int i = 0; i < tasks.Length; i++)
            {
                tasks[i] = Work(() =>
                {
                    int now = Interlocked.Increment(ref running);
                    // most records the highest number of workers seen at once; the 100 ms sleep
                    // makes overlap likely if the scheduler allowed more than two.
                    lock (tasks) most = Math.Max(most, now);
                    Thread.Sleep(100);
                    Interlocked.Decrement(ref running);
                    return true;
                });
                scheduler.Add(tasks[i]);
            }
            foreach (var task in tasks)
            {
                Assert.True(task.WaitDone(5000));
            }
            // A peak between 1 and 2 shows that the limit passed to the constructor held for all
            // six tasks.
            Assert.InRange(most, 1, 2);
        }

        [Fact]
        public void DummyAsyncTaskStartsItselfWhenWaitedOnOrWatched()
        {
            // No Start is called: waiting on a DummyAsyncTask starts it, and it completes with the
            // given outcome and result.
            var waited = new DummyAsyncTask(true, "ready", null);
            Assert.True(waited.WaitDone(5000));
            Assert.Equal("ready", waited.Result);

            var watched = new DummyAsyncTask(false, null);
            var done = new ManualResetEvent(false);
            TaskCompletedStatus status = TaskCompletedStatus.Success;
            // Subscribing to Completed alone also starts it, and false as the outcome gives the
            // status Failed.
            watched.Completed += (sender, e) => { status = e.Status; done.Set(); };
            Assert.True(done.WaitOne(5000));
            Assert.Equal(TaskCompletedStatus.Failed, status);
        }
    }
}
