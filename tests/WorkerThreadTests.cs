/*
 * Exercises WorkerThread's contract: work is refused before Start, and queued items run in order
 * on the one named thread. A throwing item does not stop later ones, and ExecuteUserWorkItem
 * blocks until its item has run or throws TimeoutException.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Jalbevio.Iris.ClientWrapper;
using Xunit;

namespace Jalbevio.Iris.Client.Tests
{
    public class WorkerThreadTests
    {
        [Fact]
        public void WorkItems_RunInOrderOnOneThread_ExecuteWaitsOrTimesOut_StopEndsTheThread()
        {
            WorkerThread worker = new WorkerThread("test-worker");
            // Executing before Start throws ArgumentException, and the same is expected again once
            // the thread has finished.
            Assert.Throws<ArgumentException>(() => worker.ExecuteUserWorkItem(o => { }, 100));
            worker.Start();
            worker.ExecuteUserWorkItem(o => { }, 5000);
            ConcurrentQueue<Tuple<int, string>> ran = new ConcurrentQueue<Tuple<int, string>>();
            for (int i = 0; i < 20; i++)
            {
                worker.QueueUserWorkItem(o => ran.Enqueue(Tuple.Create((int)o, Thread.CurrentThread.Name)), i);
            }
            worker.QueueUserWorkItem(o => { throw new InvalidOperationException("a failing item"); });

            // ExecuteUserWorkItem waits for its item and items run in order, so all 20 queued
            // items and the throwing one have run when it returns, and the queue can be checked
            // without polling.
            worker.ExecuteUserWorkItem(o => ran.Enqueue(Tuple.Create(99, Thread.CurrentThread.Name)), 5000);
            Assert.Equal(Enumerable.Range(0, 20).Concat(new[] { 99 }), ran.Select(r => r.Item1));
            Assert.All(ran, r => Assert.Equal("test-worker", r.Item2));

            // The item sleeps 1000 ms against a 100 ms limit; afterwards the test expects the
            // thread to end within 5 s and report Finished.
            Assert.Throws<TimeoutException>(() => worker.ExecuteUserWorkItem(o => Thread.Sleep(1000), 100));
            Assert.True(worker.Join(5000));
            Assert.Equal(WorkerThread.ThreadState.Finished, worker.Status);
            Assert.Throws<ArgumentException>(() => worker.ExecuteUserWorkItem(o => { }, 100));
        }
    }
}
