/*
 * Turns kitchen print jobs from the API into ESC/POS byte streams and sends them straight to a
 * network printer. KitchenPrinterService polls the print-jobs endpoint every three seconds on a
 * background task and takes the printer address from each response. It builds each job's ticket
 * with EscPosBuilder, writes the bytes over a raw TCP connection and reports the result by posting
 * to the job's ack or fail endpoint. Progress and the printed count are raised as events from the
 * background task, so handlers must pass work to their own thread. Start launches the loop once;
 * Dispose cancels it and waits briefly for it to end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NotificationApp.Models;

namespace NotificationApp.Services
{
    /// <summary>
    /// Builds a raw ESC/POS byte stream for a 80mm thermal printer.
    /// Classic ASCII, no images — maximises printer compatibility.
    /// </summary>
    public static class EscPosBuilder
    {
        private const int LINE_WIDTH = 48; // characters per line at 80mm / Font A

        // ESC/POS control sequences
        private static readonly byte[] INIT         = { 0x1B, 0x40 };            // ESC @
        private static readonly byte[] ALIGN_LEFT   = { 0x1B, 0x61, 0x00 };      // ESC a 0
        private static readonly byte[] ALIGN_CENTER = { 0x1B, 0x61, 0x01 };      // ESC a 1
        private static readonly byte[] BOLD_ON      = { 0x1B, 0x45, 0x01 };      // ESC E 1
        private static readonly byte[] BOLD_OFF     = { 0x1B, 0x45, 0x00 };      // ESC E 0
        private static readonly byte[] SIZE_NORMAL  = { 0x1D, 0x21, 0x00 };      // GS ! 0
        private static readonly byte[] SIZE_DOUBLE  = { 0x1D, 0x21, 0x11 };      // width+height 2x
        private static readonly byte[] SIZE_TALL    = { 0x1D, 0x21, 0x01 };      // height 2x
        private static readonly byte[] FEED_LINES   = { 0x1B, 0x64, 0x04 };      // ESC d 4 (4 blank lines before cut)
        private static readonly byte[] CUT          = { 0x1D, 0x56, 0x00 };      // GS V 0 (full cut)
        private static readonly byte[] CODEPAGE_858 = { 0x1B, 0x74, 0x13 };      // ESC t 19

        /// <summary>
        /// Writes the ticket top to bottom into a memory stream: reset and code page, a centred
        /// header with the table label or order type, a left-aligned customer block, the items in
        /// taller text with their options and notes in normal size, a timestamp, then feed and cut.
        /// Size and bold codes are switched back after each block because they stay in force on the
        /// printer until changed.
        /// </summary>
        public static byte[] BuildTicket(KitchenTicketPayload p)
        {
            using var ms = new System.IO.MemoryStream();
            void W(byte[] b) => ms.Write(b, 0, b.Length);
            // Text is encoded with the code page selected at the start of the ticket; if that
            // encoding can't be loaded, ASCII is used, which turns characters outside it into
            // question marks. Empty text writes nothing.
            void Txt(string s = "")
            {
                if (string.IsNullOrEmpty(s)) return;
                Encoding enc;
                try { enc = Encoding.GetEncoding(858); }
                catch { enc = Encoding.ASCII; }
                var bytes = enc.GetBytes(s);
                ms.Write(bytes, 0, bytes.Length);
            }
            // With no text this still writes the newline, giving a blank line.
            void Ln(string s = "") { Txt(s); Txt("\n"); }
            void Divider() { Ln(new string('-', LINE_WIDTH)); }

            W(INIT);
            W(CODEPAGE_858);

            // ─── Header ──────────────────────────────────────────────
            W(ALIGN_CENTER);
            W(SIZE_DOUBLE); W(BOLD_ON);
            Ln("KITCHEN");
            W(BOLD_OFF); W(SIZE_NORMAL);
            Ln();

            // Table or Order type (big) + order number below
            W(SIZE_TALL); W(BOLD_ON);
            // A table label takes precedence over the order type; with neither, the large line is
            // left out.
            if (!string.IsNullOrWhiteSpace(p.TableLabel)) Ln(p.TableLabel.ToUpperInvariant());
            else if (!string.IsNullOrWhiteSpace(p.OrderType)) Ln(p.OrderType.ToUpperInvariant());
            W(BOLD_OFF); W(SIZE_NORMAL);
            // Always show order number so kitchen staff can match printer output to the order
            if (!string.IsNullOrWhiteSpace(p.OrderNumber)) Ln(p.OrderNumber);

            // ─── Info block (left aligned) ───────────────────────────
            W(ALIGN_LEFT);
            Divider();
            if (!string.IsNullOrWhiteSpace(p.CustomerName))  Ln("Customer: " + p.CustomerName);
            if (!string.IsNullOrWhiteSpace(p.CustomerPhone)) Ln("Phone   : " + p.CustomerPhone);
            if (!string.IsNullOrWhiteSpace(p.PickupTime))    Ln("Pickup  : " + FormatTime(p.PickupTime));
            // A missing creation time falls back to the local clock; a value that doesn't parse is
            // printed as received.
            Ln("Time    : " + (FormatTime(p.CreatedAt) ?? DateTime.Now.ToString("HH:mm")));
            Divider();

            // ─── Items ──────────────────────────────────────────────
            W(SIZE_TALL); // items a bit larger for kitchen readability
            foreach (var item in p.Items)
            {
                W(BOLD_ON);
                Ln($"{item.Quantity}x {item.Name}");
                W(BOLD_OFF);
                if (item.Selections != null && item.Selections.Count > 0)
                {
                    W(SIZE_NORMAL);
                    // Group by group name
                    var byGroup = item.Selections.GroupBy(s => s.GroupName ?? "");
                    foreach (var g in byGroup)
                    {
                        var labels = string.Join(", ", g.Select(s => s.OptionLabel));
                        foreach (var line in Wrap("  + " + g.Key + ": " + labels, LINE_WIDTH))
                            Ln(line);
                    }
                    // Back to the tall size for the next item's name.
                    W(SIZE_TALL);
                }
                if (!string.IsNullOrWhiteSpace(item.Notes))
                {
                    W(SIZE_NORMAL);
                    foreach (var line in Wrap("  >> " + item.Notes, LINE_WIDTH))
                        Ln(line);
                    W(SIZE_TALL);
                }
            }
            W(SIZE_NORMAL);
            Divider();
            W(ALIGN_CENTER);
            Ln(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // ─── Feed + cut ─────────────────────────────────────────
            W(FEED_LINES);
            W(CUT);

            return ms.ToArray();
        }

        /// <summary>
        /// Cuts text into pieces of exactly width characters, the last one shorter, without regard
        /// to word boundaries. Example: 100 characters at width 48 give pieces of 48, 48 and 4.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int width)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            for (var i = 0; i < text.Length; i += width)
                yield return text.Substring(i, Math.Min(width, text.Length - i));
        }

        /// <summary>
        /// Parses the time, treating a value without an offset as UTC, and prints it as local hours
        /// and minutes. Null or blank input gives null, and text that doesn't parse is returned
        /// unchanged.
        /// </summary>
        private static string FormatTime(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                return dt.ToLocalTime().ToString("HH:mm");
            return iso;
        }
    }

    /// <summary>
    /// Polls the API's print-jobs endpoint and sends each job to the
    /// establishment's LAN thermal printer over raw TCP.
    /// </summary>
    public class KitchenPrinterService : IDisposable
    {
        private readonly string establishmentKey;
        private readonly HttpClient httpClient;
        private readonly string apiBaseUrl;
        /// <summary>
        /// Set by Start; once runnerTask is non-null, later Start calls do nothing, including after
        /// Stop.
        /// </summary>
        private CancellationTokenSource cts;
        private Task runnerTask;
        private bool _disposed;
        /// <summary>
        /// Incremented with Interlocked from the loop; counts only jobs acknowledged as printed,
        /// not test prints.
        /// </summary>
        private int _printedCount;

        public event EventHandler<string> StatusChanged;
        public event EventHandler<int> JobsPrinted;

        public int PrintedCount => _printedCount;
        public KitchenPrinterInfo LastPrinterInfo { get; private set; }

        public KitchenPrinterService(string establishmentKey)
        {
            this.establishmentKey = establishmentKey ?? string.Empty;
            this.httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            // The base URL comes from the ApiBaseUrl app setting, with a built-in default when the
            // setting is absent.
            this.apiBaseUrl = ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "https://api.menuhub.example/api";
        }

        public void Start()
        {
            if (runnerTask != null) return;
            cts = new CancellationTokenSource();
            // The loop runs on the thread pool, so every event it raises arrives off the UI
            // thread.
            runnerTask = Task.Run(() => RunLoopAsync(cts.Token));
            EmitStatus("Kitchen printer service started");
        }

        /// <summary>
        /// Only requests cancellation without waiting for the loop; Dispose does the waiting.
        /// </summary>
        public void Stop()
        {
            try { cts?.Cancel(); } catch { }
        }

        /// <summary>
        /// Each pass fetches the pending jobs and prints them one at a time in the order received,
        /// then waits three seconds. A failed pass is reported and the loop goes on; cancellation
        /// ends it either during a request or during the wait.
        /// </summary>
        private async Task RunLoopAsync(CancellationToken token)
        {
            var pollInterval = TimeSpan.FromSeconds(3);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var resp = await FetchPrintJobsAsync(token);
                    if (resp != null)
                    {
                        // The printer settings from the latest response are kept for
                        // TestPrintAsync.
                        LastPrinterInfo = resp.Printer;

                        foreach (var job in resp.Jobs)
                        {
                            if (token.IsCancellationRequested) break;
                            await ProcessJobAsync(job, resp.Printer, token);
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception ex) { EmitStatus($"Polling error: {ex.Message}"); }

                try { await Task.Delay(pollInterval, token); }
                catch (OperationCanceledException) { break; }
            }
            EmitStatus("Kitchen printer service stopped");
        }

        private async Task<KitchenPrintJobsResponse> FetchPrintJobsAsync(CancellationToken token)
        {
            // Without a key nothing is fetched; a non-success status also gives null, which the
            // loop treats as no jobs.
            if (string.IsNullOrWhiteSpace(establishmentKey)) return null;
            var url = $"{apiBaseUrl}/notification-app/print-jobs?establishment_key={System.Web.HttpUtility.UrlEncode(establishmentKey)}";
            using var res = await httpClient.GetAsync(url, token);
            if (!res.IsSuccessStatusCode) return null;
            var json = await res.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<KitchenPrintJobsResponse>(json, new JsonSerializerSettings
            {
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            });
        }

        /// <summary>
        /// A job is acknowledged only after its bytes were written. A missing printer address, or
        /// an exception while building, sending or acknowledging, sends it to the fail endpoint
        /// instead.
        /// </summary>
        private async Task ProcessJobAsync(KitchenPrintJob job, KitchenPrinterInfo printer, CancellationToken token)
        {
            if (printer == null || string.IsNullOrWhiteSpace(printer.Ip))
            {
                // No printer IP configured — mark as failed for visibility
                await AckOrFailAsync(job.Id, ok: false, error: "Printer IP not configured", token: token);
                EmitStatus($"Job #{job.Id}: skipped (no printer IP)");
                return;
            }

            try
            {
                EmitStatus($"Printing job #{job.Id} -> {printer.Ip}:{printer.Port} ({job.Payload.Items?.Count ?? 0} items)");
                var bytes = EscPosBuilder.BuildTicket(job.Payload);
                await SendRawAsync(printer.Ip, printer.Port, bytes, token);
                await AckOrFailAsync(job.Id, ok: true, error: null, token: token);
                // The event carries the count read after the increment.
                Interlocked.Increment(ref _printedCount);
                JobsPrinted?.Invoke(this, _printedCount);
                EmitStatus($"Job #{job.Id}: printed OK (total {_printedCount})");
            }
            catch (Exception ex)
            {
                EmitStatus($"Job #{job.Id} failed: {ex.Message}");
                try { await AckOrFailAsync(job.Id, ok: false, error: ex.Message, token: token); }
                catch { /* swallow */ }
            }
        }

        /// <summary>
        /// Connects with its own ten-second limit because ConnectAsync here takes no token;
        /// cancelling the token also ends that wait and is reported as a timeout. It writes the
        /// whole ticket, reads no reply, and closes the connection on dispose.
        /// </summary>
        private async Task SendRawAsync(string ip, int port, byte[] data, CancellationToken token)
        {
            using var client = new TcpClient();
            client.SendTimeout = 10000;
            client.ReceiveTimeout = 10000;

            var connectTask = client.ConnectAsync(ip, port);
            var timeoutTask = Task.Delay(10000, token);
            if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
                throw new TimeoutException($"Connect timeout to {ip}:{port}");
            // Awaiting the finished task again rethrows a connection error, such as a refused
            // connection.
            await connectTask;

            using var stream = client.GetStream();
            await stream.WriteAsync(data, 0, data.Length, token);
            await stream.FlushAsync(token);
        }

        /// <summary>
        /// Posts the key, plus the error text on failure, as JSON. The response status isn't
        /// checked, so only a transport error or cancellation throws from here.
        /// </summary>
        private async Task AckOrFailAsync(int jobId, bool ok, string error, CancellationToken token)
        {
            var path = ok ? "ack" : "fail";
            var url = $"{apiBaseUrl}/notification-app/print-jobs/{jobId}/{path}";
            object body = ok
                ? new { establishment_key = establishmentKey }
                : new { establishment_key = establishmentKey, error = error };
            var json = JsonConvert.SerializeObject(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var _ = await httpClient.PostAsync(url, content, token);
        }

        /// <summary>
        /// Send a short test ticket to the configured printer.
        /// </summary>
        public async Task<bool> TestPrintAsync(CancellationToken token = default)
        {
            if (LastPrinterInfo == null || string.IsNullOrWhiteSpace(LastPrinterInfo.Ip))
            {
                // Try a quick round-trip to the API to see if settings are present
                var resp = await FetchPrintJobsAsync(token);
                LastPrinterInfo = resp?.Printer;
            }
            if (LastPrinterInfo == null || string.IsNullOrWhiteSpace(LastPrinterInfo.Ip))
            {
                EmitStatus("Test print aborted: no printer IP configured on server");
                return false;
            }

            var test = new KitchenTicketPayload
            {
                SourceType = "qr_order",
                SourceId = 0,
                OrderNumber = "#TEST",
                TableLabel = "TEST TICKET",
                CreatedAt = DateTime.UtcNow.ToString("o"),
                Items = new List<KitchenPrintItem>
                {
                    new KitchenPrintItem { Quantity = 1, Name = "Kitchen printer OK", Notes = "If you can read this, wiring works." }
                }
            };
            try
            {
                var bytes = EscPosBuilder.BuildTicket(test);
                await SendRawAsync(LastPrinterInfo.Ip, LastPrinterInfo.Port, bytes, token);
                EmitStatus($"Test print sent to {LastPrinterInfo.Ip}:{LastPrinterInfo.Port}");
                return true;
            }
            catch (Exception ex)
            {
                EmitStatus("Test print failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Exceptions from handlers are swallowed so that a handler which throws can't end the
        /// polling loop.
        /// </summary>
        private void EmitStatus(string msg)
        {
            try { StatusChanged?.Invoke(this, msg); } catch { }
        }

        /// <summary>
        /// Cancels the loop and waits at most two seconds for it before disposing the HttpClient; a
        /// second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
            try { runnerTask?.Wait(TimeSpan.FromSeconds(2)); } catch { }
            httpClient.Dispose();
            cts?.Dispose();
        }
    }
}
