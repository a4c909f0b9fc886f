using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.BtBattery
{
    /// <summary>An agent started from a command line, as Program.Main starts it, on its own UI thread.</summary>
    internal sealed class Running : IDisposable
    {
        private readonly Thread thread;
        private readonly SemaphoreSlim updates = new SemaphoreSlim(0);
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        public Running(params string[] args)
        {
            Options = Options.Parse(args);
            thread = new Thread(delegate ()
            {
                Agent = new Agent(Options);
                Agent.Updated += delegate { updates.Release(); };
                Application.Run(Agent);
                ended.Set();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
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
