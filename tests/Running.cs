using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.BtBattery
{
    /// <summary>An agent started from a command line, as Program.Main starts it, on its own UI thread.</summary>
    internal sealed class Running : IDisposable
    {
        /// <summary>
        /// One UI thread runs every agent in turn: Mono's X11 driver posts a loop's quit message to the
        /// thread that first used it, so a second UI thread's loop would never end.
        /// </summary>
        private static readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
        private readonly SemaphoreSlim updates = new SemaphoreSlim(0);
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        static Running()
        {
            var ui = new Thread(delegate () { foreach (Action job in jobs.GetConsumingEnumerable()) job(); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
        }

        public Running(params string[] args)
        {
            Options = Options.Parse(args);
            jobs.Add(delegate
            {
                Agent = new Agent(Options);
                Agent.Updated += delegate { updates.Release(); };
                Agent.Show();
                Application.Run(new ApplicationContext());
                ended.Set();
            });
            Assert.True(SpinWait.SpinUntil(() => Agent != null && Agent.IsHandleCreated, 20000), "the agent did not start");
        }

        public Options Options { get; private set; }
        public Agent Agent { get; private set; }
        public bool Ended { get { return ended.IsSet; } }

        /// <summary>Waits for the agent's next refresh.</summary>
        public void WaitUpdate(int seconds = 20)
        {
            Assert.True(updates.Wait(seconds * 1000), "no refresh within " + seconds + " s");
        }

        public bool WaitEnd(int seconds) { return ended.Wait(seconds * 1000); }

        /// <summary>Runs f on the agent's UI thread.</summary>
        public T On<T>(Func<T> f) { return (T)Agent.Invoke(f); }

        public void On(Action a) { Agent.Invoke(a); }

        public void Dispose()
        {
            if (!Ended) On(delegate { Agent.ExitApp(); });
            Assert.True(WaitEnd(20), "the agent did not exit");
        }
    }
}
