using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using NotificationApp.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NotificationApp.Tests
{
    /// <summary>
    /// The backend and printer stand-ins on loopback, over a fresh copy of stubs/data.json whose
    /// printer points at this stand's printer port.
    /// </summary>
    public sealed class Stand : IDisposable
    {
        public const int BackendPort = 5091; // ApiBaseUrl in this project's App.config
        public const int PrinterPort = 9191;
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "notificationapp-" + Guid.NewGuid().ToString("N"));
        public string DataFile => Path.Combine(Folder, "data.json");
        public string TicketFolder => Path.Combine(Folder, "tickets");
        private readonly BackendStub backend;
        private readonly PrinterStub printer;

        static Stand()
        {
            // The machine may have no sound card: the alerts play into the stand-in's null device.
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(BaseDirectory, "alsa-null.conf"));
            var uiThread = new Thread(() =>
            {
                foreach (var work in UiWork.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
        }

        public Stand()
        {
            Directory.CreateDirectory(Folder);
            var data = JObject.Parse(File.ReadAllText(Path.Combine(BaseDirectory, "data.json")));
            data["establishments"]![0]!["printer"]!["port"] = PrinterPort;
            File.WriteAllText(DataFile, data.ToString());
            backend = new BackendStub(BackendPort, DataFile, Path.Combine(BaseDirectory, "images"));
            backend.Start();
            printer = new PrinterStub(PrinterPort, TicketFolder);
            printer.Start();
        }

        public JObject Data() => JObject.Parse(File.ReadAllText(DataFile));

        public JObject Record(string collection, int id) => Data()[collection]!.Children<JObject>().Single(r => (int)r["id"]! == id);

        public void Edit(Action<JObject> change)
        {
            var data = Data();
            change(data);
            File.WriteAllText(DataFile, data.ToString());
        }

        public string[] Tickets() => Directory.GetFiles(TicketFolder).OrderBy(f => f).ToArray();

        public void Dispose()
        {
            backend.Dispose();
            printer.Dispose();
            Directory.Delete(Folder, true);
        }

        /// <summary>Pumps the UI thread until the condition holds, so that async handlers run.</summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs a test's windows on the one thread that the tests use as the program's UI thread,
        /// so that the handlers' awaits come back to it and not to the test framework's context.
        /// </summary>
        public static void OnUiThread(Action body)
        {
            Exception? failure = null;
            using var done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                try { body(); }
                catch (Exception ex) { failure = ex; }
                finally { done.Set(); }
            });
            done.Wait();
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Runs the body on the UI thread against a new stand.</summary>
        public static void Run(Action<Stand> body) => OnUiThread(() =>
        {
            using var stand = new Stand();
            body(stand);
        });

        /// <summary>Pumps the UI thread until the task is done, then gives its result.</summary>
        public static T Await<T>(Task<T> task)
        {
            WaitFor(() => task.IsCompleted, "the task");
            return task.Result;
        }

        public static T Find<T>(Form form, string name) where T : Control => (T)form.Controls[name];
    }
}
