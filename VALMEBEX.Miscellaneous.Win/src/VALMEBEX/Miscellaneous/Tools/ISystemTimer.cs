/*
 * Describes a timer with Enabled and AutoReset flags, Start, Stop and Reset calls, and an Elapsed
 * event.
 */
using System;
using Timer = System.Timers.Timer;

namespace VALMEBEX.Miscellaneous.Tools
{
    public interface ISystemTimer
    {
        bool Enabled { get; set; }
        
        bool AutoReset { get; set; }

        void Start();
        
        void Stop();
        
        void Reset();

        event EventHandler Elapsed;
    }
}
