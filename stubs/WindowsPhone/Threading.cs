// Stand-in for System.Windows.Threading on Windows Phone 7: one UI queue for the process.
// BeginInvoke queues from any thread; DispatcherTimer ticks from the same loop, which the host runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly object gate = new object();
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();

        public void BeginInvoke(Action a)
        {
            lock (gate)
            {
                queue.Enqueue(a);
                Monitor.PulseAll(gate);
            }
        }

        internal void AddTimer(DispatcherTimer timer)
        {
            lock (gate)
            {
                if (!timers.Contains(timer))
                    timers.Add(timer);
                Monitor.PulseAll(gate);
            }
        }

        internal void RemoveTimer(DispatcherTimer timer)
        {
            lock (gate)
            {
                timers.Remove(timer);
            }
        }

        /// <summary>Host side: runs queued actions and due timers on this thread until the time is up or done() holds.</summary>
        public void Run(TimeSpan duration, Func<bool> done = null)
        {
            DateTime end = DateTime.Now + duration;
            while (done == null || !done())
            {
                Action next = null;
                lock (gate)
                {
                    DateTime now = DateTime.Now;
                    if (queue.Count > 0)
                    {
                        next = queue.Dequeue();
                    }
                    else
                    {
                        DispatcherTimer due = timers.Where(t => t.Due <= now).OrderBy(t => t.Due).FirstOrDefault();
                        if (due != null)
                        {
                            due.Due = now + due.Interval;
                            next = due.RaiseTick;
                        }
                        else if (now >= end)
                        {
                            return;
                        }
                        else
                        {
                            DateTime wake = timers.Select(t => t.Due).Append(end).Min();
                            Monitor.Wait(gate, wake - now > TimeSpan.Zero ? wake - now : TimeSpan.Zero);
                            continue;
                        }
                    }
                }
                Execute(next);
            }
        }

        /// <summary>Runs an action as the UI thread does: an exception goes to Application.UnhandledException,
        /// and ends the run unless a handler marks it handled.</summary>
        public void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (Application.Current == null || !Application.Current.OnUnhandledException(ex))
                    throw;
            }
        }
    }

    public class DispatcherTimer
    {
        internal DateTime Due;

        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            Due = DateTime.Now + Interval;
            Deployment.Current.Dispatcher.AddTimer(this);
        }

        public void Stop()
        {
            Deployment.Current.Dispatcher.RemoveTimer(this);
        }

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
    }
}
