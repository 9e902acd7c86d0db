using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// Runs Windows Forms test bodies on one long-lived thread. Mono's
    /// WindowsFormsSynchronizationContext posts every continuation through one static control,
    /// made on the first thread that uses Windows Forms, while xunit runs tests on varying
    /// threads; so every test that makes controls runs here.
    /// </summary>
    internal static class UiThread
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static UiThread()
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action action in Work.GetConsumingEnumerable()) action();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        internal static void Run(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                Work.Add(() =>
                {
                    try { action(); }
                    catch (Exception exception) { error = exception; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
