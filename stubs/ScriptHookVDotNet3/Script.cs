// Stand-in for ScriptHookVDotNet v3's Script: each script runs on its own fiber (a thread handed the turn by the host),
// so Script.Wait lets the game and the other scripts go on, as in the game.
using System;
using System.Threading;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;

        public int Interval { get; set; }
        public bool IsPaused { get; private set; }

        [ThreadStatic] static Script _current;
        readonly SemaphoreSlim _resume = new SemaphoreSlim(0);
        readonly SemaphoreSlim _yield = new SemaphoreSlim(0);
        Thread _fiber;
        bool _aborting;
        bool _done;
        int _nextTickAt;

        public void Pause()
        {
            IsPaused = true;
        }

        public void Resume()
        {
            IsPaused = false;
        }

        public static void Wait(int ms)
        {
            Script s = _current;
            if (s == null)
            {
                Thread.Sleep(ms);
                return;
            }

            int until = Game.GameTime + ms;
            do
            {
                s.Yield();
            }
            while (Game.GameTime < until && !s._aborting);
        }

        // one frame of this script: runs its fiber until it waits or its tick ends
        internal void Step()
        {
            if (_done)
            {
                return;
            }

            if (_fiber == null)
            {
                _fiber = new Thread(Run) { IsBackground = true, Name = GetType().Name };
                _fiber.Start();
            }

            _resume.Release();
            _yield.Wait();
        }

        internal void Abort()
        {
            _aborting = true;
            Step();
        }

        void Yield()
        {
            _yield.Release();
            _resume.Wait();
        }

        void Run()
        {
            _current = this;
            _resume.Wait();
            while (!_aborting)
            {
                if (!IsPaused)
                {
                    if (Game.GameTime >= _nextTickAt)
                    {
                        _nextTickAt = Game.GameTime + Interval;
                        Raise(() => Tick?.Invoke(this, EventArgs.Empty));
                    }
                }

                if (!_aborting)
                {
                    Yield();
                }
            }

            Raise(() => Aborted?.Invoke(this, EventArgs.Empty));
            _done = true;
            _yield.Release();
        }

        /// <summary>
        /// In this stub, an exception from a Tick or Aborted handler is printed and the script
        /// keeps running, whereas ScriptHookVDotNet aborts a script whose code throws.
        /// </summary>
        void Raise(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Console.WriteLine("[error] " + GetType().Name + ": " + e);
            }
        }
    }
}
