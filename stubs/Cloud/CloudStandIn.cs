/*
 * The QuavaNex cloud stand-in: stands in for the vendor's cloud (licence, subscription and
 * payment server), which cannot be had here. It listens on 127.0.0.1 at a given port for what
 * CloudLinkService builds and CloudSync sends, reads each request (the bearer key and the JSON
 * body, checked field by field; a malformed one is answered 400 with what is wrong) and answers as
 * such a stand-in must: as a licence server it always refuses (register, enrol and report are
 * answered 403 with the reason the program shows), and as a billing server it answers unpaid (a
 * payment is never started and a payment check always says nothing has been paid). It holds no
 * notice, so a notice picture is never found. Started with `QuavaNexCloudStandIn <port>`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace QuavaNex.CloudStandIn
{
    /// <summary>The stand-in server, answering on its own thread until disposed.</summary>
    public sealed class CloudServer : IDisposable
    {
        /// <summary>The reason a join (register) is refused; the program records and shows it.</summary>
        public const string JoinRefused = "The QuavaNex cloud does not license this copy of QuavaNex.";
        /// <summary>The reason an enrolment is refused.</summary>
        public const string EnrolRefused = "The QuavaNex cloud does not accept this enrolment code.";
        /// <summary>The reason a report is refused.</summary>
        public const string ReportRefused = "The QuavaNex cloud does not license this computer.";
        /// <summary>Why no payment is started: the billing server takes none.</summary>
        public const string PayRefused = "The QuavaNex cloud takes no payment for this store: the subscription stays unpaid.";

        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;

        /// <summary>Starts listening on http://127.0.0.1:port/.</summary>
        public CloudServer(int port)
        {
            Address = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "QuavaNex cloud stand-in" };
            thread.Start();
        }

        /// <summary>The address to give the program with -cloud.</summary>
        public string Address { get; }

        /// <summary>Called with one line for each request answered.</summary>
        public Action<string> Log;

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }   // stopped
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    (int status, string json) = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath,
                        context.Request.Headers["authorization"], context.Request.ContentType, body);
                    Log?.Invoke(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status);
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception error)
                {
                    Log?.Invoke("failed: " + error.Message);
                    try { context.Response.Abort(); } catch (Exception) { }
                }
            }
        }

        /// <summary>The status and JSON answer to one request.</summary>
        public static (int Status, string Json) Answer(string method, string path, string authorization, string contentType, string body)
        {
            if (method == "GET")
            {
                // A notice's picture is fetched from the path the notice gave; no notice is held.
                return (404, Error("No notice is held, so there is no picture at " + path + "."));
            }
            if (method != "POST")
            {
                return (405, Error("Only POST and GET are answered."));
            }
            string[] routes = { "/api/v1/register", "/api/v1/enrol", "/api/v1/report", "/api/v1/pay", "/api/v1/pay/check" };
            if (!routes.Contains(path))
            {
                return (404, Error("There is no " + path + " here."));
            }
            if (contentType == null || !contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                return (415, Error("Send the request as application/json."));
            }
            JsonElement request;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                    request = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return (400, Error("The request is not JSON."));
            }
            if (request.ValueKind != JsonValueKind.Object)
            {
                return (400, Error("The request is not a JSON object."));
            }
            bool keyed = path == "/api/v1/report" || path.StartsWith("/api/v1/pay", StringComparison.Ordinal);
            string key = authorization != null && authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                ? authorization.Substring(7).Trim() : "";
            if (keyed && key.Length == 0)
            {
                return (401, Error("This computer's key is missing."));
            }
            string wrong = Problem(path, request);
            if (wrong != null)
            {
                return (400, Error(wrong));
            }
            switch (path)
            {
                case "/api/v1/register": return (403, Error(JoinRefused));
                case "/api/v1/enrol": return (403, Error(EnrolRefused));
                case "/api/v1/report": return (403, Error(ReportRefused));
                case "/api/v1/pay": return (402, Error(PayRefused));
                default:
                    // The payment check: nothing has ever been paid.
                    return (200, JsonSerializer.Serialize(new Dictionary<string, object>
                    {
                        ["paid"] = 0,
                        ["server_time"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    }));
            }
        }

        /// <summary>What is wrong with a request's fields, or null when they are as the program sends them.</summary>
        private static string Problem(string path, JsonElement request)
        {
            switch (path)
            {
                case "/api/v1/register":
                    return Field(request, "install_id", JsonValueKind.String, out JsonElement id)
                        ?? (id.GetString().Length < 20 ? "install_id is too short." : null)
                        ?? Field(request, "app_version", JsonValueKind.String, out _)
                        ?? Store(request);
                case "/api/v1/enrol":
                    return Field(request, "code", JsonValueKind.String, out JsonElement code)
                        ?? (code.GetString().Trim().Length == 0 || code.GetString().Length > 40 ? "code must be 1 to 40 characters." : null)
                        ?? Field(request, "app_version", JsonValueKind.String, out _)
                        ?? Store(request);
                case "/api/v1/report":
                    return Field(request, "app_version", JsonValueKind.String, out _)
                        ?? Field(request, "products", JsonValueKind.Number, out _)
                        ?? Store(request)
                        ?? Items(request, "days", "day", "bills", "sales_paise", "gst_paise", "returns_paise", "credit_paise")
                        ?? Items(request, "top", "name", "packs");
                case "/api/v1/pay":
                    return Field(request, "months", JsonValueKind.Number, out JsonElement months)
                        ?? (!months.TryGetInt32(out int count) || !new[] { 1, 3, 6, 12 }.Contains(count) ? "months must be 1, 3, 6 or 12." : null);
                default:
                    return null;   // the payment check sends an empty object
            }
        }

        /// <summary>Null when the object has the field with a value of that kind; otherwise what is wrong.</summary>
        private static string Field(JsonElement owner, string name, JsonValueKind kind, out JsonElement value)
        {
            if (!owner.TryGetProperty(name, out value))
            {
                return name + " is missing.";
            }
            return value.ValueKind == kind ? null : name + " must be a " + kind.ToString().ToLowerInvariant() + ".";
        }

        /// <summary>The store's details, sent with joins, enrolments and reports.</summary>
        private static string Store(JsonElement request)
        {
            return Field(request, "store", JsonValueKind.Object, out JsonElement store)
                ?? Field(store, "store_name", JsonValueKind.String, out _);
        }

        /// <summary>An array of objects whose first field is text and the others numbers.</summary>
        private static string Items(JsonElement request, string name, string textField, params string[] numberFields)
        {
            string wrong = Field(request, name, JsonValueKind.Array, out JsonElement items);
            foreach (JsonElement item in wrong == null ? items.EnumerateArray() : Enumerable.Empty<JsonElement>())
            {
                wrong = item.ValueKind != JsonValueKind.Object ? "each of " + name + " must be an object."
                    : Field(item, textField, JsonValueKind.String, out _)
                      ?? numberFields.Select(field => Field(item, field, JsonValueKind.Number, out _)).FirstOrDefault(w => w != null);
                if (wrong != null) break;
            }
            return wrong;
        }

        private static string Error(string message)
        {
            return JsonSerializer.Serialize(new Dictionary<string, object> { ["error"] = message });
        }

        /// <summary>Stops listening.</summary>
        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>`QuavaNexCloudStandIn &lt;port&gt;`: serves until the process is ended.</summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Usage: QuavaNexCloudStandIn <port>   (listens on 127.0.0.1)");
                return 2;
            }
            using (var server = new CloudServer(port))
            {
                server.Log = line => Console.WriteLine(line);
                Console.WriteLine("QuavaNex cloud stand-in listening on " + server.Address
                    + ": joins, enrolments and reports are refused, and nothing is ever paid.");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
