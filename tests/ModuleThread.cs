using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quantification.Tests
{
    /// <summary>
    /// The module is a singleton that lives on the host's UI thread: one thread runs it, with the
    /// example host, for all tests, and the tests hand their work to that thread.
    /// </summary>
    public static class ModuleThread
    {
        private static readonly BlockingCollection<Action> s_Work = new BlockingCollection<Action>();
        public static readonly ExampleHost Host;

        static ModuleThread()
        {
            string settings = Path.Combine(Path.GetTempPath(), "quantification-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(settings);
            Environment.SetEnvironmentVariable("QUANTIFICATION_SETTINGS_DIR", settings);
            // The thread uses a local: touching a static field here would wait for this static
            // constructor to finish.
            BlockingCollection<Action> queue = s_Work;
            Thread thread = new Thread(() => { foreach (Action work in queue.GetConsumingEnumerable()) work(); });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Host = Run(() => new ExampleHost());
        }

        public static T Run<T>(Func<T> work)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                s_Work.Add(() =>
                {
                    try { result = work(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        public static void Run(Action work)
        {
            Run(() => { work(); return 0; });
        }
    }
}
