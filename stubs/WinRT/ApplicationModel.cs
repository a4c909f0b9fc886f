// A plain stand-in for Windows' WinRT API (Windows.ApplicationModel) on a machine without Windows:
// startup tasks keep their state in memory for the process, and there are no activation arguments.
// Only what the program calls.
using System.Collections.Generic;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;

namespace Windows.ApplicationModel
{
    public enum StartupTaskState
    {
        Disabled = 0,
        DisabledByUser = 1,
        Enabled = 2,
        DisabledByPolicy = 3,
        EnabledByPolicy = 4
    }

    public sealed class StartupTask
    {
        private static readonly Dictionary<string, StartupTask> tasks = new Dictionary<string, StartupTask>();

        private StartupTask() { }

        public StartupTaskState State { get; private set; }

        /// <summary>The task for this id, starting Disabled the first time it is asked for.</summary>
        public static IAsyncOperation<StartupTask> GetAsync(string taskId)
        {
            lock (tasks)
            {
                StartupTask t;
                if (!tasks.TryGetValue(taskId, out t))
                {
                    t = new StartupTask();
                    tasks[taskId] = t;
                }
                return new Done<StartupTask>(t);
            }
        }

        public IAsyncOperation<StartupTaskState> RequestEnableAsync()
        {
            State = StartupTaskState.Enabled;
            return new Done<StartupTaskState>(State);
        }

        public void Disable() { State = StartupTaskState.Disabled; }
    }

    public static class AppInstance
    {
        /// <summary>Off Windows nothing activates the process, so there are no arguments.</summary>
        public static IActivatedEventArgs GetActivatedEventArgs() { return null; }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind
    {
        StartupTask = 1020
    }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
    }
}
