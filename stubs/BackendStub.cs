// Stand-in for the ordering backend: an HttpListener on loopback that answers the calls that
// src/Services makes, from a JSON data file that it reads on every request and writes back when a
// request changes it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NotificationApp.Stubs
{
    public class BackendStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFile;
        private readonly string imageFolder;

        /// <param name="imageFolder">Served as the site root, where relative image URLs point.</param>
        public BackendStub(int port, string dataFile, string imageFolder)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            this.dataFile = dataFile;
            this.imageFolder = imageFolder;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }

                try { Handle(context); }
                catch (Exception ex) { Reply(context, 500, new JObject { ["error"] = ex.Message }); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            JObject input = body.Length > 0 ? JObject.Parse(body) : new JObject();
            // Dates stay the strings that the file holds.
            var data = JObject.Load(new JsonTextReader(new StringReader(File.ReadAllText(dataFile))) { DateParseHandling = DateParseHandling.None });
            var establishment = FindEstablishment(data, request.QueryString["establishment_key"]);
            Match match;

            if (request.HttpMethod == "POST" && path == "/api/auth/validate-establishment-key")
            {
                var found = FindEstablishment(data, (string?)input["apiKey"]);
                if (found == null)
                    Reply(context, 401, new JObject { ["success"] = false, ["message"] = "Invalid establishment key" });
                else
                    Reply(context, 200, new JObject { ["success"] = true, ["establishmentId"] = found["id"], ["establishmentName"] = found["name"] });
            }
            else if (request.HttpMethod == "GET" && (match = Regex.Match(path, @"^/api/public/(orders|pickup-orders)-list$")).Success)
            {
                if (establishment == null) { Reply(context, 401, null); return; }
                var orders = Owned(data, match.Groups[1].Value == "orders" ? "orders" : "pickup_orders", establishment)
                    .Where(o => (string?)o["status"] != "completed" && (string?)o["status"] != "cancelled")
                    .Select(o => { var copy = (JObject)o.DeepClone(); copy.Remove("items"); return copy; });
                Reply(context, 200, new JArray(orders));
            }
            else if (request.HttpMethod == "GET" && (match = Regex.Match(path, @"^/api/public/orders/(\d+)/items$")).Success)
            {
                var order = FindById(data, "orders", match.Groups[1].Value);
                Reply(context, order == null ? 404 : 200, order?["items"] ?? new JArray());
            }
            else if (request.HttpMethod == "PUT" && (match = Regex.Match(path, @"^/api/public/(orders|pickup-orders|waiter-calls)/(\d+)/status$")).Success)
            {
                var record = FindById(data, match.Groups[1].Value.Replace('-', '_'), match.Groups[2].Value);
                if (!CheckOwner(context, record, FindEstablishment(data, (string?)input["establishmentKey"]))) return;
                record!["status"] = input["status"];
                if (match.Groups[1].Value == "waiter-calls" && (string?)input["status"] == "acknowledged")
                    record["acknowledged_at"] = DateTime.UtcNow.ToString("o");
                Save(data);
                Reply(context, 200, new JObject { ["success"] = true });
            }
            else if (request.HttpMethod == "GET" && path == "/api/public/waiter-calls")
            {
                if (establishment == null) { Reply(context, 401, null); return; }
                Reply(context, 200, new JArray(Owned(data, "waiter_calls", establishment).Where(c => (string?)c["status"] == "pending")));
            }
            else if (request.HttpMethod == "GET" && path == "/api/notification-app/print-jobs")
            {
                if (establishment == null) { Reply(context, 401, null); return; }
                var result = new JObject();
                if (establishment["printer"] is JObject printer)
                    result["printer"] = printer;
                result["jobs"] = new JArray(Owned(data, "print_jobs", establishment).Where(j => (string?)j["status"] == "pending"));
                Reply(context, 200, result);
            }
            else if (request.HttpMethod == "POST" && (match = Regex.Match(path, @"^/api/notification-app/print-jobs/(\d+)/(ack|fail)$")).Success)
            {
                var job = FindById(data, "print_jobs", match.Groups[1].Value);
                if (!CheckOwner(context, job, FindEstablishment(data, (string?)input["establishment_key"]))) return;
                if (match.Groups[2].Value == "ack")
                {
                    job!["status"] = "printed";
                }
                else
                {
                    job!["status"] = "failed";
                    job["error"] = input["error"];
                    job["attempts"] = (int?)job["attempts"] + 1 ?? 1;
                }
                Save(data);
                Reply(context, 200, new JObject { ["success"] = true });
            }
            else if (request.HttpMethod == "GET" && File.Exists(Path.Combine(imageFolder, path.TrimStart('/'))))
            {
                var bytes = File.ReadAllBytes(Path.Combine(imageFolder, path.TrimStart('/')));
                context.Response.ContentType = "image/png";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            else
            {
                Reply(context, 404, null);
            }
        }

        private static JObject? FindEstablishment(JObject data, string? key)
        {
            return data["establishments"]!.Children<JObject>().FirstOrDefault(e => key != null && (string?)e["key"] == key);
        }

        private static JObject? FindById(JObject data, string collection, string id)
        {
            return data[collection]!.Children<JObject>().FirstOrDefault(o => (string?)o["id"] == id);
        }

        private static System.Collections.Generic.IEnumerable<JObject> Owned(JObject data, string collection, JObject establishment)
        {
            return data[collection]!.Children<JObject>().Where(o => (int)o["establishment_id"]! == (int)establishment["id"]!);
        }

        /// <summary>Replies 404 for an unknown record and 403 when the key does not own it.</summary>
        private static bool CheckOwner(HttpListenerContext context, JObject? record, JObject? establishment)
        {
            if (record == null) Reply(context, 404, null);
            else if (establishment == null || (int)record["establishment_id"]! != (int)establishment["id"]!) Reply(context, 403, null);
            else return true;
            return false;
        }

        private void Save(JObject data)
        {
            File.WriteAllText(dataFile, data.ToString(Formatting.Indented));
        }

        private static void Reply(HttpListenerContext context, int status, JToken? body)
        {
            var bytes = Encoding.UTF8.GetBytes((body ?? new JObject { ["error"] = status }).ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
