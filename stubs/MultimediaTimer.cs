// Stand-in for the Multimedia.Timer class (a Windows multimedia timer), which no package registry serves.
// A small working timer on System.Threading: Tick is raised every Period milliseconds between Start and Stop,
// on a thread of its own. Ticks are due at fixed times from Start, so a late tick is followed by an early one
// and the rate stays right on average.
using System;
using System.Diagnostics;
using System.Threading;

namespace Multimedia
{
    public class Timer
    {
        private Thread _thread;
        private volatile bool _running;

        public event EventHandler Tick;

        /// <summary>
        /// Milliseconds between two ticks.
        /// </summary>
        public int Period { get; set; } = 20;

        public void Start()
        {
            if (_running)
            {
                return;
            }

            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "Multimedia.Timer" };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            if (_thread != null && _thread != Thread.CurrentThread)
            {
                _thread.Join();
            }

            _thread = null;
        }

        private void Run()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            long due = Period;

            while (_running)
            {
                if (stopwatch.ElapsedMilliseconds < due)
                {
                    Thread.Sleep(1);
                    continue;
                }

                due += Period;
                Tick?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
