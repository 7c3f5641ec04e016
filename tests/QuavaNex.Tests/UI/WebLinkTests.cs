/*
 * The browser link as the program starts it (-demo -webServe <port>): the counter page comes with
 * a policy that allows its own script by fingerprint, a caller without a session is refused, and
 * a sign-in with the demo login makes a bill through /api/bill that is then in the store.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class WebLinkTests
    {
        [Fact]
        public void ThePageIsLockedDownAndASignedInPhoneMakesABill()
        {
            int port;
            // Binding a listener to port 0 makes the OS pick a free loopback port; the listener is
            // disposed at once so the program can bind that port itself.
            using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
            Task<PlayerRun> run = Task.Run(() => PlayerRun.Run(null, "-demo -webServe " + port, "wait 18"));
            string address = "http://127.0.0.1:" + port;
            using var web = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { Timeout = TimeSpan.FromSeconds(10) };
            HttpResponseMessage page = null;
            // Retries every 250 ms for up to 20 seconds until the server answers, and stops early
            // if the run has already ended; a refused connection surfaces as AggregateException
            // from Result.
            for (DateTime until = DateTime.UtcNow.AddSeconds(20); page == null && DateTime.UtcNow < until && !run.IsCompleted; Thread.Sleep(250))
                try { page = web.GetAsync(address + "/").Result; } catch (AggregateException) { }
            Assert.NotNull(page);

            string html = page.Content.ReadAsStringAsync().Result;
            Assert.Contains("<title>QuavaNex</title>", html);
            // Adding 8 skips the "<script>" tag itself, so the substring is exactly the first
            // inline script's text.
            int start = html.IndexOf("<script>", StringComparison.Ordinal) + 8;
            string script = html.Substring(start, html.IndexOf("</script>", start, StringComparison.Ordinal) - start);
            string policy = string.Join(";", page.Headers.GetValues("Content-Security-Policy"));
            // The policy must list the SHA-256 of that script's UTF-8 bytes, base64-encoded, as a
            // hash source.
            Assert.Contains("'sha256-" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(script))) + "'", policy);
            Assert.DoesNotContain("unsafe-inline", policy);
            // No login has been sent yet, so the cookie container holds no session.
            Assert.Equal(HttpStatusCode.Unauthorized, web.GetAsync(address + "/api/bills").Result.StatusCode);

            Func<string, string, HttpResponseMessage> post = (path, json) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, address + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                request.Headers.Add("X-QuavaNex", "web");
                return web.SendAsync(request).Result;
            };
            // A successful login leaves its session cookie in the shared CookieContainer, which
            // every later call sends.
            Assert.Equal(HttpStatusCode.OK, post("/api/login", Json.Write(Json.Obj("login", DemoData.DemoEmail, "password", DemoData.DemoPassword))).StatusCode);
            var found = Json.ParseObject(web.GetStringAsync(address + "/api/search?q=dolo").Result);
            // Takes the id of the first search hit; First throws if the search found nothing.
            long dolo = Json.Long(Json.List(found, "items").First(), "id");
            HttpResponseMessage made = post("/api/bill", Json.Write(Json.Obj("customer_name", "Web Customer", "customer_mobile", "9876501234",
                "payment_mode", "upi", "items", new[] { Json.Obj("id", dolo, "qty", "2") })));
            string answer = made.Content.ReadAsStringAsync().Result;
            Assert.True(made.StatusCode == HttpStatusCode.OK, answer);
            long billId = Json.Long(Json.ParseObject(answer), "id");
            Assert.Contains("\"id\":" + billId, web.GetStringAsync(address + "/api/bills").Result);

            // Blocks until the program ends, then reopens its store to check that the bill was
            // kept, not only reported by the web API.
            PlayerRun done = run.Result;
            using AppServices store = done.OpenStore();
            // Signs in with the same demo login before reading the bill.
            store.Auth.Login(DemoData.DemoEmail, DemoData.DemoPassword);
            BillDetail bill = store.Billing.GetBill(billId);
            Assert.Equal("Web Customer", bill.Bill.CustomerName);
            Assert.Equal(2, bill.Items.Single().Qty);
        }
    }
}
