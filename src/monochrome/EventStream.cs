/*
 * Queues IRC events for code that awaits specific replies. Add appends an event and releases the
 * semaphore once, keeping the semaphore count equal to the queue length. WaitFor takes events in
 * arrival order and passes each to a filter. Events the filter maps to null are discarded, and the
 * first non-null result is returned. Cancel empties the queue and releases once, so a waiter wakes
 * to an empty list and throws ScriptAborted.
 */
using monochrome.IRCScripts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static monochrome.IRC;

namespace monochrome
{

    class EventFilters
    {
        /// <summary>
        /// Returns null for every event, so a wait using it ends only by timeout or abort.
        /// </summary>
        public static object Dummy(IRCUtils.IRCEvent e) { return null; }
    }

    class EventStream : IDisposable
    {
        LinkedList<IRCUtils.IRCEvent> m_events;
        SemaphoreSlim m_semaphore;
        CancellationToken m_aborter;
        public EventStream() : this(CancellationToken.None) { }
        public EventStream(CancellationToken aborter)
        {
            m_aborter = aborter;
            m_semaphore = new SemaphoreSlim(0);
            m_events = new LinkedList<IRCUtils.IRCEvent>();
        }
        public static TimeSpan ReplyTimeOut = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Integer division scales the base timeout. For 5 commands that is 1 + 2 = 3 times 20 s,
        /// or 60 s; for 1 command it is 20 s.
        /// </summary>
        public static TimeSpan ReplyTimeOutEx(int commandCount) { return TimeSpan.FromTicks((1 + commandCount / 2) * ReplyTimeOut.Ticks); }
        public async Task<IRCUtils.IRCEvent> WaitForReply(string what, TimeSpan timeout)
        {
            Func<IRCUtils.IRCEvent, object> filter = (evt) => (evt.What == what) ? evt : null;
            return await WaitFor(filter, timeout) as IRCUtils.IRCEvent;
        }
        public async Task<object> WaitFor(EventFilter filter, TimeSpan timeout)
        {
            Func<IRCUtils.IRCEvent, object> funcFilter = (ev) => { return filter(ev); };
            return await WaitFor(funcFilter, timeout);
        }

        public async Task<object> WaitFor(EventFilter filter) { return (await WaitFor(filter, ReplyTimeOut)); }

        /// <summary>
        /// The deadline is measured from entry, and each pass waits only the time that remains.
        /// When WaitAsync times out the loop recomputes the elapsed time and throws
        /// TimeoutException. Cancelling m_aborter makes WaitAsync throw instead. Events rejected by
        /// the filter are removed and are not seen by later waits.
        /// </summary>
        public async Task<object> WaitFor(Func<IRCUtils.IRCEvent, object> filter, TimeSpan timeout)
        {
            DateTime entry = DateTime.Now;
            while (true)
            {
                TimeSpan delta = DateTime.Now - entry;
                if (delta >= timeout) { throw new TimeoutException(); }
                if (await (m_semaphore.WaitAsync(timeout - delta, m_aborter))) // if it's true, it means it finished, otherwise it timeouted
                {
                    // Add keeps one release per queued event. An empty list after a successful
                    // wait therefore can only follow Cancel.
                    if (this.m_events.Count == 0) { throw new ScriptAborted(); } // cancelled events, meaning, script was aborted
                    var current = m_events.First;
                    m_events.RemoveFirst();
                    object result = filter(current.Value);
                    if (result != null) { return result; }
                }
            }
        }

        public void Add(IRCUtils.IRCEvent evt)
        {
            m_events.AddLast(evt);
            m_semaphore.Release();
        }

        /// <summary>
        /// Releases only once, so at most one pending waiter is woken to see the empty queue.
        /// </summary>
        public void Cancel()
        {
            m_events.Clear();
            m_semaphore.Release();
        }
        protected virtual void Disposing() { m_semaphore.Dispose(); }
        void IDisposable.Dispose() { Disposing(); }
    }
}
