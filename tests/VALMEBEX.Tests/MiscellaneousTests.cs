/*
 * Checks three helpers with no services: a mediator that routes a message only to callbacks
 * registered for its key, a query history that steps back and forward, and a session manager that
 * cancels a running task sequence before starting the next. The session test meets its worker
 * threads through wait handles.
 */
using System.Collections.Generic;
using System.Threading;
using VALMEBEX.Miscellaneous.Models;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Miscellaneous.Tools.TaskManagement;
using Xunit;

namespace VALMEBEX.Tests
{
    public class MiscellaneousTests
    {
        /// <summary>
        /// Statics are kept per closed generic type, so Mediator&lt;Message&gt;.Instance holds only
        /// registrations made for this private enum.
        /// </summary>
        private enum Message
        {
            First,
            Second
        }

        [Fact]
        public void MediatorDeliversMessageOnlyToItsColleagues()
        {
            var received = new List<object>();
            Mediator<Message>.Instance.Register(received.Add, Message.First);

            Mediator<Message>.Instance.NotifyColleagues(Message.First, "hello");
            Mediator<Message>.Instance.NotifyColleagues(Message.Second, "other");

            Assert.Equal(new object[] { "hello" }, received);
        }

        [Fact]
        public void SearchQueryHistoryGoesBackAndForward()
        {
            var history = new SearchQueryHistory();
            history.AppendQuery(null, null, "one");
            history.AppendQuery(null, null, "two");
            // TWO differs from two only in case. The steps back see two, then one, then nothing,
            // so the history holds one, two, three and the case variant is not stored.
            history.AppendQuery(null, null, "TWO");
            history.AppendQuery(null, null, "three");

            Assert.Equal("two", history.GetPreviousQuery().SearchText);
            Assert.Equal("one", history.GetPreviousQuery().SearchText);
            Assert.False(history.HasPrevious);
            Assert.Equal("two", history.GetNextQuery().SearchText);

            // Appending while on two drops three: HasNext becomes false and one step back lands on
            // two again, leaving one, two, four.
            history.AppendQuery(null, null, "four");
            Assert.False(history.HasNext);
            Assert.Equal("two", history.GetPreviousQuery().SearchText);
        }

        [Fact]
        public void SessionManagerCancelsActiveSessionAndStartsPendingOne()
        {
            var order = new List<string>();
            var firstWaiting = new ManualResetEvent(false);
            var secondDone = new ManualResetEvent(false);
            // Starts as Released, so the final assert shows the waiter itself returned Cancelled.
            DelegatedWaitingTask.WaitResult firstResult = DelegatedWaitingTask.WaitResult.Released;

            var first = new SequentalTaskManager(new ITask[]
            {
                new DelegatedWaitingTask((object sender, DelegatedWaitingTask.SafeWaiter waiter, ref bool cancel) =>
                {
                    firstWaiting.Set();
                    firstResult = waiter.Wait(10000);
                    lock (order) order.Add("first");
                }),
                new DelegatedTask((object sender, ref bool cancel) => { lock (order) order.Add("skipped"); })
            });
            var second = new SequentalTaskManager(new ITask[]
            {
                new DelegatedTask((object sender, ref bool cancel) => { lock (order) order.Add("second"); secondDone.Set(); })
            });

            var sessions = new SessionManager();
            sessions.StartSession(first);
            Assert.True(firstWaiting.WaitOne(5000));
            // The first task is blocked in Wait while the second manager is handed over, and
            // CancelSession then ends that wait. The test expects the skipped task never to run,
            // and second to run once although it was passed twice.
            sessions.StartSession(second);
            sessions.CancelSession();
            sessions.StartSession(second);

            Assert.True(secondDone.WaitOne(5000));
            Assert.Equal(DelegatedWaitingTask.WaitResult.Cancelled, firstResult);
            Assert.Equal(new[] { "first", "second" }, order);
        }
    }
}
