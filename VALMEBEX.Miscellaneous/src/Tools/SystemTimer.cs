using System;
using Timer = System.Timers.Timer;

namespace VALMEBEX.Miscellaneous.Tools
{
    /// <summary>
    /// ISystemTimer over System.Timers.Timer: Elapsed is raised on a thread-pool thread.
    /// </summary>
    public class SystemTimer : ISystemTimer
    {
        private readonly Timer _timer;

        public SystemTimer(TimeSpan interval)
        {
            _timer = new Timer(interval.TotalMilliseconds);
            _timer.Elapsed += (sender, args) => EventsHelper.Raise(Elapsed, this, EventArgs.Empty);
        }

        public bool Enabled
        {
            get { return _timer.Enabled; }
            set { _timer.Enabled = value; }
        }

        public bool AutoReset
        {
            get { return _timer.AutoReset; }
            set { _timer.AutoReset = value; }
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Starts the interval over; a stopped timer stays stopped.
        /// </summary>
        public void Reset()
        {
            if (!_timer.Enabled)
                return;
            _timer.Stop();
            _timer.Start();
        }

        public event EventHandler Elapsed;
    }
}
