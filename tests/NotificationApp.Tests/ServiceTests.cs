/*
 * Exercises KitchenPrinterService, OrderService and EscPosBuilder directly, some against a Stand,
 * some with no backend or a bare TcpListener on BackendPort. Print-job tests wait on the stand's
 * data file until the service has reported the outcome. Ticket tests decode BuildTicket's bytes as
 * ASCII and split them on newlines. Tests without a stand rely on tests not running in parallel,
 * set by the assembly attribute in Stand.cs, so no other test's backend holds the port.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NotificationApp.Models;
using NotificationApp.Services;
using Xunit;
using static NotificationApp.Tests.Stand;

namespace NotificationApp.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Adds job 402 as pending with no attempts, for the given establishment.
        /// </summary>
        private static void AddPrintJob(Stand stand, int establishmentId) => stand.Edit(d => ((JArray)d["print_jobs"]!).Add(new JObject
        {
            ["id"] = 402, ["establishment_id"] = establishmentId, ["status"] = "pending", ["attempts"] = 0,
            ["payload"] = new JObject { ["table_label"] = "Table 1", ["items"] = new JArray() }
        }));

        [Fact]
        public void PrintJobsFailWithoutAReachablePrinter() => Run(stand =>
        {
            stand.Edit(d => d["establishments"]![0]!["printer"]!["port"] = 9192); // nothing listens there
            // The service should fetch job 401, fail to connect to the printer and report the
            // failure. WaitFor reads the data file until the status changes.
            using (var service = new KitchenPrinterService("DEMO-BISTRO"))
            {
                service.Start();
                WaitFor(() => (string?)stand.Record("print_jobs", 401)["status"] == "failed", "the job to fail");
            }
            // After one failed attempt the job should carry an error text and an attempt count of
            // 1.
            var job = stand.Record("print_jobs", 401);
            Assert.False(string.IsNullOrEmpty((string?)job["error"]));
            Assert.Equal(1, (int)job["attempts"]!);

            // Job 402 belongs to establishment 2, which CORNER-CAFE is expected to own. That
            // establishment has no printer address, so the failure text names it.
            AddPrintJob(stand, 2);
            using (var service = new KitchenPrinterService("CORNER-CAFE"))
            {
                service.Start();
                WaitFor(() => (string?)stand.Record("print_jobs", 402)["status"] == "failed", "the job to fail");
            }
            Assert.Equal("Printer IP not configured", (string?)stand.Record("print_jobs", 402)["error"]);
        });

        /// <summary>
        /// The listener accepts connections but never answers, so each poll hangs until the
        /// client's timeout.
        /// </summary>
        [Fact]
        public async Task PollingGoesOnAfterARequestTimesOut()
        {
            // No stand: a listener on ApiBaseUrl's port takes the polls and never answers.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, BackendPort);
            listener.Start();
            try
            {
                using var service = new KitchenPrinterService("DEMO-BISTRO");
                var statuses = new List<string>();
                service.StatusChanged += (s, status) => { lock (statuses) statuses.Add(status); };
                service.Start();
                // Disposed only at the end of the test, which keeps the first request unanswered.
                using var first = await listener.AcceptTcpClientAsync();
                // The client gives up after its 30 s timeout, then polls again.
                var second = listener.AcceptTcpClientAsync();
                // WhenAny returns whichever task finishes first. Same passes only if the second
                // poll arrives within 45 s, ahead of the delay.
                Assert.Same(second, await Task.WhenAny(second, Task.Delay(45000)));
                (await second).Dispose();
                // Status events come from the service's own thread, so the list is locked on both
                // sides.
                lock (statuses) Assert.Contains(statuses, s => s.StartsWith("Polling error"));
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void TestPrintNeedsAPrinter() => Run(stand =>
        {
            // CORNER-CAFE has no printer, so no connection is made and no ticket file appears.
            using var service = new KitchenPrinterService("CORNER-CAFE");
            Assert.False(Await(service.TestPrintAsync()));
            Assert.Empty(stand.Tickets());
        });

        private static string[] TicketLines(KitchenTicketPayload payload) =>
            Encoding.ASCII.GetString(EscPosBuilder.BuildTicket(payload)).Split('\n');

        [Fact]
        public void TicketHeadingIsTheTableLabelElseTheOrderType()
        {
            // The table label is upper-cased and wins over the order type, which must not appear.
            var lines = TicketLines(new KitchenTicketPayload { TableLabel = "Table 5", OrderType = "pickup" });
            Assert.Contains(lines, l => l.EndsWith("TABLE 5"));
            Assert.DoesNotContain(lines, l => l.Contains("PICKUP"));

            // With no label, the upper-cased order type becomes the heading.
            lines = TicketLines(new KitchenTicketPayload { OrderType = "pickup" });
            Assert.Contains(lines, l => l.EndsWith("PICKUP"));
        }

        [Fact]
        public void TicketWrapsLongNotesAndGroupsSelections()
        {
            var note = new string('n', 95); // with "  >> " in front: 100 characters
            var lines = TicketLines(new KitchenTicketPayload
            {
                Items = new List<KitchenPrintItem>
                {
                    new KitchenPrintItem
                    {
                        Quantity = 1, Name = "Burger", Notes = note,
                        Selections = new List<KitchenPrintSelection>
                        {
                            new KitchenPrintSelection { GroupName = "Sauce", OptionLabel = "BBQ" },
                            new KitchenPrintSelection { GroupName = "Side", OptionLabel = "Fries" },
                            new KitchenPrintSelection { GroupName = "Sauce", OptionLabel = "Mayo" }
                        }
                    }
                }
            });
            // The wrapped lines are 48 characters wide. The first holds "  >> " and 43 notes
            // characters, the next 48, and the third the last 4 (43 + 48 + 4 = 95).
            int first = System.Array.FindIndex(lines, l => l.Contains("  >> "));
            Assert.Equal(48, lines[first].Length - lines[first].IndexOf("  >> "));
            Assert.Equal(new string('n', 48), lines[first + 1]);
            Assert.Equal("nnnn", lines[first + 2].Substring(0, 4));
            // Selections are grouped by group name in first-seen order: Sauce gets BBQ and Mayo,
            // even though Side came between them.
            Assert.Contains(lines, l => l.EndsWith("  + Sauce: BBQ, Mayo"));
            Assert.Contains(lines, l => l == "  + Side: Fries");
        }

        [Fact]
        public async Task UnreachableBackendDisconnectsOnce()
        {
            // No stand: nothing listens on ApiBaseUrl's port.
            using var service = new OrderService();
            // No stand runs, so every call below fails to connect.
            service.SetEstablishmentKey("DEMO-BISTRO");
            var changes = new List<bool>();
            service.ConnectionStatusChanged += (s, connected) => changes.Add(connected);

            Assert.Null(await service.ValidateEstablishmentKey("DEMO-BISTRO"));
            Assert.Empty(await service.GetPickupOrders());
            Assert.Empty(await service.GetPendingWaiterCalls());
            // GetDineInOrders is expected to throw, while the other calls give null or empty
            // results. The status event should still fire only once, with false, across all four
            // failures.
            await Assert.ThrowsAsync<HttpRequestException>(() => service.GetDineInOrders());
            Assert.Equal(new[] { false }, changes);
        }

        [Fact]
        public void ImagesResolveAgainstTheSiteRoot() => Run(stand =>
        {
            using var service = new OrderService();
            var expected = File.ReadAllBytes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "images", "cheeseburger.png"));
            // A path starting with a slash is expected to resolve against the backend's site root,
            // where the images folder is served. An unknown file gives null.
            Assert.Equal(expected, Await(service.LoadImageAsync("/cheeseburger.png")));
            Assert.Null(Await(service.LoadImageAsync("/missing.png")));
        });
    }
}
