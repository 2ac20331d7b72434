/*
 * Runs an action on its own thread every periodMs until it is disposed; with runImmediately the
 * first run comes at once, else after one period. An exception of the action is logged and the
 * next run comes as planned. Dispose stops the loop and waits for a run in progress to end.
 */
using System;
using System.Threading;
using Resto.Front.Api.Plugins.Common.Logger;

namespace Resto.Front.Api.Plugins.Common.Helpers
{
    public class PeriodicWorker : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PeriodicWorker));
        private readonly ManualResetEventSlim stopped = new ManualResetEventSlim();
        private readonly Thread thread;

        public PeriodicWorker(Action action, int periodMs, bool runImmediately, bool isBackground)
        {
            thread = new Thread(() =>
            {
                if (!runImmediately && stopped.Wait(periodMs))
                    return;
                do
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error on periodic action", ex);
                    }
                }
                while (!stopped.Wait(periodMs));
            }) { IsBackground = isBackground };
            thread.Start();
        }

        public void Dispose()
        {
            stopped.Set();
            if (thread != Thread.CurrentThread)
                thread.Join();
        }
    }
}
