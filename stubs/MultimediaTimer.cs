// Stand-in for the Multimedia.Timer class (a Windows multimedia timer), which no package registry serves.
// A small working timer on System.Threading: Tick is raised every Period milliseconds between Start and Stop.
using System;
using System.Threading;

namespace Multimedia
{
    public class Timer
    {
        private System.Threading.Timer _timer;

        public event EventHandler Tick;

        /// <summary>
        /// Milliseconds between two ticks.
        /// </summary>
        public int Period { get; set; } = 20;

        public bool IsRunning { get; private set; }

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(state => Tick?.Invoke(this, EventArgs.Empty), null, Period, Period);
            IsRunning = true;
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
            IsRunning = false;
        }
    }
}
