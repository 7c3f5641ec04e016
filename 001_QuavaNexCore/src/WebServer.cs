/*
 * Runs a small HTTP/1.1 server on a TcpListener that answers exactly one request per connection.
 * It serves the counter page, its scan script, a legal page, printed invoices and a JSON API. A
 * background accept thread hands each connection to the thread pool. There Serve reads the
 * request, Handle checks the caller's address, Host header, method and custom POST header, and
 * Route dispatches to handlers that work through the caller's own AppServices. Sessions live in a
 * dictionary keyed by a random cookie token, and each session's AppServices is only used while
 * that session is locked; failed sign-ins are counted per address in a second dictionary. A shared
 * AppServices, locked on itself, supplies the store name even to callers who are not signed in,
 * and Dispose closes the listener, every session's services and the shared one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuavaNex.Core {
    /// <summary>
    /// The shop's own counter, seen through a browser.
    ///
    /// The look and the words come from the page; everything here is about
    /// holding up a door to the shop. So:
    ///
    ///   • only devices on the shop's own network are answered;
    ///   • the Host header must be this machine by name, or an address;
    ///   • signing in goes through the shop's own login, and too many wrong
    ///     tries from one device lock it out for a few minutes. A session left
    ///     alone for eight hours has to sign in again;
    ///   • every action afterwards goes through the same services as the
    ///     desktop window;
    ///   • the page's script and style are fingerprinted into its policy
    ///     header, read from the page itself so it cannot drift out of date.
    ///
    /// The server only uses the standard library.
    /// </summary>
    public sealed class WebServer : IDisposable {
        /// <summary>
        /// Start uses this when no port is given; Port reports the port actually bound, which is
        /// the one the system picked if 0 is passed.
        /// </summary>
        public const int DefaultPort = 47816;

        /// <summary>
        /// The whole request head, up to and including the blank line, must fit in one buffer of
        /// this size; a head that fills it without ending gets a 413.
        /// </summary>
        const int MaxHeaderBytes = 16 * 1024;
        /// <summary>
        /// A Content-Length above this gets a 413 before any of the body is read.
        /// </summary>
        const int MaxBodyBytes = 256 * 1024;
        /// <summary>
        /// Login checks this after dropping idle sessions; a sign-in beyond the limit is refused as
        /// a conflict, and the services opened for it are disposed.
        /// </summary>
        const int MaxSessions = 24;
        /// <summary>
        /// Accept counts open connections with Interlocked; a connection beyond this count is
        /// closed at once with no reply.
        /// </summary>
        const int MaxConnections = 48;
        /// <summary>
        /// The office quiets down after this long with nothing done in it: the
        /// next thing asked has to sign in again, as at the desk.
        /// </summary>
        const int IdleHours = 8;
        /// <summary>
        /// The fifth wrong password from one address locks that address for LoginLockMinutes and
        /// resets its count to zero, so five more tries are allowed once the lock ends.
        /// </summary>
        const int MaxLoginTries = 5;
        const int LoginLockMinutes = 5;
        /// <summary>
        /// Bills stops after this many of today's bills.
        /// </summary>
        const int RecentBills = 60;
        /// <summary>
        /// Find looks for this name among the Cookie header's pieces; Login sets the cookie and
        /// logout expires it.
        /// </summary>
        const string CookieName = "quavanex";
        /// <summary>
        /// The page's own requests carry this with them. No page asks a browser
        /// to send it, so a page somewhere on the internet cannot get a
        /// browser to work this counter.
        /// </summary>
        const string PostHeader = "X-QuavaNex";

        /// <summary>
        /// The script served at /scan.js.
        /// </summary>
        public static string ScanScript = "";

        readonly string dataDirectory;
        readonly string page;
        /// <summary>
        /// Computed once in the constructor from the normalized page text and sent with every
        /// response that serves the page.
        /// </summary>
        readonly string pagePolicy;
        readonly string appVersion;
        /// <summary>
        /// Passed on to every AppServices opened here; Start passes null when no clock is given.
        /// </summary>
        readonly IClock clock;

        readonly TcpListener listener;
        /// <summary>
        /// Keyed by the 64-character hex token from the cookie. Every read and change happens under
        /// a lock on the dictionary, and a session's App is disposed whenever its entry is removed.
        /// </summary>
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        /// <summary>
        /// Keyed by the caller's address as text; a successful sign-in removes the entry.
        /// </summary>
        readonly Dictionary<string, Tries> tries = new Dictionary<string, Tries>();
        /// <summary>
        /// Opened once and only used by State to read the store name, under lock(shared) because
        /// requests run on many pool threads.
        /// </summary>
        readonly AppServices shared;
        int connections;
        /// <summary>
        /// Volatile so the accept thread sees the write made by Dispose.
        /// </summary>
        volatile bool stopped;

        public int Port { get; }

        /// <summary>How many people are signed in through the link just now.
        /// Tidying up on the way in keeps someone who has gone home from
        /// counting here for eight hours.</summary>
        public int SignedIn {
            // DropIdle changes the dictionary, so it runs inside the same lock as the count.
            get { lock (sessions) { DropIdle(); return sessions.Count; } }
        }

        /// <summary>
        /// Private: only Start builds it, and only after the listener is already listening.
        /// </summary>
        WebServer(string dataDirectory, string page, string appVersion, IClock clock, TcpListener listener) {
            this.dataDirectory = dataDirectory;
            // Line endings are normalized before the policy is computed, so the hashes are taken
            // over exactly the text that is served.
            this.page = (page ?? "").Replace("\r\n", "\n");
            this.appVersion = appVersion ?? "";
            this.clock = clock;
            this.listener = listener;
            pagePolicy = PagePolicy(this.page);
            // If this throws, Start stops the listener and rethrows, so a failed start leaves the
            // port free.
            shared = AppServices.OpenSecondary(dataDirectory, clock);
            // Read from the bound endpoint, so a requested port of 0 reports the port the system
            // chose.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Starts answering. <paramref name="page"/> is the page
        /// served at the root.</summary>
        public static WebServer Start(string dataDirectory, string page, string appVersion, int port = DefaultPort, bool loopbackOnly = false, IClock clock = null) {
            // loopbackOnly binds to loopback alone; otherwise every IPv4 interface is bound, and
            // Handle turns away addresses that are not private.
            TcpListener listener = new TcpListener(loopbackOnly ? IPAddress.Loopback : IPAddress.Any, port);
            try {
                listener.Start();
            } catch (SocketException e) {
                // A port already in use shows up as a SocketException and is reported as a
                // conflict that names the port.
                throw AppException.Conflict("This computer could not start the browser link (port " + port + "): " + e.Message);
            }
            WebServer server;
            try {
                server = new WebServer(dataDirectory, page, appVersion, clock, listener);
            } catch {
                // Without this, a constructor failure would leave the port held by a listener that
                // nothing can stop.
                listener.Stop();
                throw;
            }
            // A background thread does not keep the process alive; Accept runs until Dispose stops
            // the listener.
            new Thread(server.Accept) { IsBackground = true, Name = "QuavaNex web" }.Start();
            return server;
        }

        public void Dispose() {
            // Set first, so the loop ends even if an accept returns after Stop.
            stopped = true;
            try { listener.Stop(); } catch (SocketException) { }
            List<Session> closing;
            // The sessions are copied and cleared under the dictionary lock and then disposed
            // outside it. Each one is disposed under its own lock, so a request already running in
            // Route finishes before its services close.
            lock (sessions) { closing = new List<Session>(sessions.Values); sessions.Clear(); }
            foreach (Session session in closing) {
                lock (session) { session.App.Dispose(); }
            }
            lock (shared) { shared.Dispose(); }
        }

        // --- The conversation ------------------------------------------------

        void Accept() {
            // AcceptTcpClient blocks; stopping the listener makes it throw, and each of the three
            // catches ends the loop.
            while (!stopped) {
                TcpClient client;
                try {
                    client = listener.AcceptTcpClient();
                } catch (SocketException) { break; } catch (ObjectDisposedException) { break; } catch (InvalidOperationException) { break; }
                // Increment first, then check. With 48 connections open, the 49th raises the count
                // to 49, exceeds the limit, puts it back to 48 and is closed.
                if (Interlocked.Increment(ref connections) > MaxConnections) {
                    Interlocked.Decrement(ref connections);
                    client.Close();
                    continue;
                }
                // The slot taken above is given back in Serve's finally, whatever happens while
                // serving.
                ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
            }
        }

        /// <summary>
        /// Reads one request, handles it, writes one reply and closes the connection; every reply
        /// says Connection: close.
        /// </summary>
        void Serve(TcpClient client) {
            try {
                client.NoDelay = true;
                // Ten-second timeouts turn a stalled device into an IOException, which is
                // swallowed, instead of a pool thread held forever.
                client.ReceiveTimeout = 10000;
                client.SendTimeout = 10000;
                NetworkStream stream = client.GetStream();
                int problem;
                Request request = Read(stream, out problem);
                Response response;
                if (request == null) {
                    if (problem == 0) return;   // closed without asking anything
                    // Read sets 413 for an oversized head or body and 400 for anything malformed.
                    response = Plain(problem, problem == 413 ? "That is too much to send at once." : "QuavaNex did not understand that request.");
                } else {
                    // Handle's network check uses the socket's own remote address, never anything
                    // the device put in its request.
                    request.From = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                    response = Handle(request);
                }
                Write(stream, response);
            } catch (IOException) {
                // A device can go away at any moment — owed nothing, said nothing.
            } catch (SocketException) {
                // The same, seen from this side.
            } catch (ObjectDisposedException) {
            } finally {
                client.Close();
                // This pairs with the increment in Accept and runs on every path, including early
                // returns and exceptions.
                Interlocked.Decrement(ref connections);
            }
        }

        /// <summary>
        /// Returns null with problem 0 when the peer closes before a full request arrives, 400 for
        /// a malformed request and 413 for one that is too large. Bytes read past the head are the
        /// start of the body.
        /// </summary>
        static Request Read(NetworkStream stream, out int problem) {
            problem = 0;
            byte[] buffer = new byte[MaxHeaderBytes];
            int got = 0;
            int end = -1;
            while (end < 0) {
                // The buffer is full and no blank line has been found, so the head is larger than
                // MaxHeaderBytes.
                if (got == buffer.Length) { problem = 413; return null; }
                int n = stream.Read(buffer, got, buffer.Length - got);
                if (n <= 0) return null;
                got += n;
                // Looks for the first CR LF CR LF in the bytes read so far; end is the index of
                // its first CR. For "GET / HTTP/1.1\r\n\r\n" the match is at i = 17, so end = 14
                // and the body starts at 18.
                for (int i = 3; i < got; i++) {
                    if (buffer[i - 3] == 13 && buffer[i - 2] == 10 && buffer[i - 1] == 13 && buffer[i] == 10) { end = i - 3; break; }
                }
            }
            // From here on, any early return means a bad request, until the body has been read.
            problem = 400;
            string[] lines = Encoding.ASCII.GetString(buffer, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            // The request line must have exactly three space-separated parts: a target starting
            // with "/" and an HTTP/1.x version.
            if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal) || !first[1].StartsWith("/", StringComparison.Ordinal)) return null;
            Request request = new Request { Method = first[0] };
            string target = first[1];
            int cut = target.IndexOf('?');
            try {
                // The path is percent-decoded. In the query, keys and values are decoded too, but
                // '+' becomes a space only in values.
                request.Path = Uri.UnescapeDataString(cut < 0 ? target : target.Substring(0, cut));
                if (cut >= 0) foreach (string pair in target.Substring(cut + 1).Split('&')) {
                    int equal = pair.IndexOf('=');
                    // A pair with no '=' or an empty key is dropped, and a repeated key keeps its
                    // last value; for example "?q=para+500&x" gives q = "para 500" and ignores x.
                    if (equal > 0) request.Query[Uri.UnescapeDataString(pair.Substring(0, equal))] = Uri.UnescapeDataString(pair.Substring(equal + 1).Replace('+', ' '));
                }
            } catch (UriFormatException) { return null; }
            for (int i = 1; i < lines.Length; i++) {
                int colon = lines[i].IndexOf(':');
                // Names are matched case-insensitively by the dictionary's comparer; a repeated
                // header keeps its last value, and lines without a colon are skipped.
                if (colon > 0) request.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            string lengthText = request.Header("Content-Length");
            int length = 0;
            // A missing Content-Length means there is no body; a value that is not a number, or is
            // negative, is a 400.
            if (lengthText.Length > 0 && (!int.TryParse(lengthText, out length) || length < 0)) return null;
            if (length > MaxBodyBytes) { problem = 413; return null; }
            if (length > 0) {
                byte[] content = new byte[length];
                // Part of the body may already be in the head buffer, so it is copied first and
                // the rest is read from the stream. With got = 600 and end = 500, 96 body bytes
                // are already there.
                int have = Math.Min(length, got - (end + 4));
                Buffer.BlockCopy(buffer, end + 4, content, 0, have);
                while (have < length) {
                    int n = stream.Read(content, have, length - have);
                    if (n <= 0) { problem = 0; return null; }        // wandered off mid-way
                    have += n;
                }
                request.Body = Encoding.UTF8.GetString(content);
            }
            problem = 0;
            return request;
        }

        /// <summary>
        /// Every reply carries the same fixed hardening headers plus its own
        /// Content-Security-Policy and, when set, a cookie.
        /// </summary>
        static void Write(NetworkStream stream, Response response) {
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(Reason(response.Status)).Append("\r\n");
            head.Append("Content-Type: ").Append(response.ContentType).Append("\r\n");
            // Body is a byte array, so the length is counted in bytes, not characters.
            head.Append("Content-Length: ").Append(response.Body.Length).Append("\r\n");
            head.Append("Connection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n");
            head.Append("X-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\n");
            head.Append("Content-Security-Policy: ").Append(response.Policy).Append("\r\n");
            if (response.SetCookie != null) head.Append("Set-Cookie: ").Append(response.SetCookie).Append("\r\n");
            head.Append("\r\n");
            // Everything in the head is ASCII text built here: the status, the fixed headers, the
            // policies and a hex cookie token.
            byte[] h = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(h, 0, h.Length);
            stream.Write(response.Body, 0, response.Body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Statuses not listed, such as the 500 from Handle, get the reason "Error".
        /// </summary>
        static string Reason(int status) {
            switch (status) {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                case 413: return "Payload Too Large";
                case 429: return "Too Many Requests";
                default: return "Error";
            }
        }

        /// <summary>
        /// The shop's own network: loopback, the RFC 1918 blocks, IPv4
        /// link-local, or the link-local, site-local and RFC 4193 ranges on
        /// IPv6; IPv4 addresses wrapped for IPv6 are judged by what they
        /// stand for.
        /// </summary>
        public static bool IsPrivate(IPAddress address) {
            // A null address is never treated as private.
            if (address == null) return false;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (IPAddress.IsLoopback(address)) return true;
            byte[] raw = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork) {
                return raw[0] == 10 || (raw[0] == 172 && raw[1] >= 16 && raw[1] <= 31) || (raw[0] == 192 && raw[1] == 168) || (raw[0] == 169 && raw[1] == 254);
            }
            // Masking the first byte with 0xfe accepts both fc and fd.
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (raw[0] & 0xfe) == 0xfc; // link-local fe80::/10, RFC 4193 fc00::/7
        }

        /// <summary>The Host header must be an address, "localhost" or this
        /// machine's own name; any other name is turned away.</summary>
        static bool HostAllowed(string host) {
            if (string.IsNullOrEmpty(host)) return false;
            string name = host;
            // A bracketed IPv6 literal loses its brackets and port, so "[fe80::1]:80" becomes
            // "fe80::1". A '[' with no ']' leaves an empty name, which is refused.
            if (name.StartsWith("[", StringComparison.Ordinal)) name = name.Substring(1, Math.Max(0, name.IndexOf(']') - 1));
            else if (name.IndexOf(':') >= 0) name = name.Substring(0, name.IndexOf(':'));
            IPAddress address;
            if (IPAddress.TryParse(name, out address)) return true;        // anyone's address, once they've been accepted above
            string machine;
            // If the lookup fails, only addresses and "localhost" are accepted.
            try { machine = Dns.GetHostName(); } catch (SocketException) { machine = ""; }
            return name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                   || (machine.Length > 0 && name.Equals(machine, StringComparison.OrdinalIgnoreCase));
        }

        // --- Routing ----------------------------------------------------------

        Response Handle(Request request) {
            // The checks run in this order: caller's network, Host header, method, then the POST
            // header. A request that fails any of them is answered before routing touches a
            // session or the store's data.
            if (!IsPrivate(request.From)) return Plain(403, "QuavaNex only answers devices on the shop's own network.");
            if (!HostAllowed(request.Header("Host"))) return Plain(403, "Open QuavaNex with the link shown in its Settings.");
            if (request.Method != "GET" && request.Method != "POST") return Plain(405, "QuavaNex does not do that.");
            // Only POSTs need the header, and its value must be exactly "web"; a plain form post
            // or link from another page cannot add a custom header.
            if (request.Method == "POST" && request.Header(PostHeader) != "web")
                return Fail(403, "That did not come from the QuavaNex page.");
            // Errors always come back as JSON. An AppException keeps its message and field, with a
            // status from its kind; a SqliteException becomes 409; anything else is a bare 500
            // with no detail.
            try {
                return Route(request);
            } catch (AppException e) {
                return Fail(StatusOf(e.Kind), e.Message, e.Field ?? "");
            } catch (SqliteException) {
                return Fail(409, "The store's data is busy just now. Try again.");
            } catch (Exception) {
                return Fail(500, "Something went wrong on the store's main computer.");
            }
        }

        /// <summary>
        /// Any kind other than the four listed becomes a 400.
        /// </summary>
        static int StatusOf(ErrorKind kind) {
            switch (kind) {
                case ErrorKind.Unauthorized: return 401;
                case ErrorKind.Forbidden: return 403;
                case ErrorKind.NotFound: return 404;
                case ErrorKind.Conflict: return 409;
                default: return 400;
            }
        }

        Response Route(Request request) {
            // Routes match on "METHOD path" exactly; the query string has already been split off
            // in Read.
            string route = request.Method + " " + request.Path;
            // Served with the default deny-all policy, which governs the script file itself; the
            // page loads it under its own script-src 'self'.
            if (route == "GET /scan.js") return new Response { ContentType = "application/javascript; charset=utf-8", Body = Encoding.UTF8.GetBytes(ScanScript ?? "") };
            // The legal page may use inline style and nothing else.
            if (route == "GET /legal") return new Response { ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(Legal.PrivacyHtml()), Policy = "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'" };
            // Both "/" and "/index.html" serve the page under its fingerprinted policy.
            if (route == "GET /" || route == "GET /index.html") return new Response { ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(page), Policy = pagePolicy };
            // Sign-in comes before the session lookup, because the caller has no session yet.
            if (route == "POST /api/login") return Login(request);

            string token;
            Session session = Find(request, out token);
            // Answers whether or not the caller is signed in; without a session it returns only
            // the store name, the version and a null user.
            if (route == "GET /api/state") return State(session);
            if (session == null) throw new AppException("Please log in to continue.", null, ErrorKind.Unauthorized);
            if (route == "POST /api/logout") {
                // The entry is removed before its services are disposed, so no other request can
                // find it afterwards; the cookie is then expired with Max-Age=0.
                lock (sessions) sessions.Remove(token);
                lock (session) session.App.Dispose();
                Response logout = Send(Json.Obj("ok", true));
                logout.SetCookie = "quavanex=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0";
                return logout;
            }
            // Requests from one session run one at a time: the handlers share that session's
            // AppServices under this lock, so a second request from the same session waits.
            lock (session) {
                AppServices app = session.App;
                switch (route) {
                    case "GET /api/search": return Search(app, request);
                    case "POST /api/preview": return Preview(app, Json.ParseObject(request.Body));
                    case "POST /api/bill": return CreateBill(app, Json.ParseObject(request.Body));
                    case "GET /api/bills": return Bills(app);
                    case "GET /api/customer": return Customer(app, request);
                    case "GET /api/barcode": return FindBarcode(app, request);
                    case "POST /api/barcode": return SaveBarcode(app, Json.ParseObject(request.Body));
                    case "GET /api/suppliers": return Suppliers(app);
                    case "POST /api/restock": return Restock(app, Json.ParseObject(request.Body));
                    default:
                        long billId;
                        // "/bill/123" gives billId 123; a path whose tail is not a number falls
                        // through to the 404.
                        if (request.Method == "GET" && request.Path.StartsWith("/bill/", StringComparison.Ordinal) && long.TryParse(request.Path.Substring(6), out billId)) return Invoice(app, billId);
                        return Fail(404, "QuavaNex has nothing at that address.");
                }
            }
        }

        /// <summary>
        /// Checks the lock on the caller's address, then tries the credentials on a fresh
        /// AppServices. On success those services become the new session's; on failure they are
        /// disposed.
        /// </summary>
        Response Login(Request request) {
            string from = request.From.ToString();
            DateTime now = DateTime.UtcNow;
            lock (tries) {
                Tries t;
                // A locked address is refused before the password is even checked.
                if (tries.TryGetValue(from, out t) && t.LockedUntil > now) return Fail(429, "Too many wrong tries. Wait " + MaxLoginTries + " minutes and try again.", "password");
            }
            Dictionary<string, object> body = Json.ParseObject(request.Body);
            // Each session gets its own AppServices, so the signed-in user belongs to that session
            // alone.
            AppServices apps = AppServices.OpenSecondary(dataDirectory, clock);
            try {
                apps.Auth.Login(Json.Text(body, "login"), Json.Text(body, "password"));
            } catch (AppException) {
                apps.Dispose();
                lock (tries) {
                    Tries t;
                    if (!tries.TryGetValue(from, out t)) tries[from] = t = new Tries();
                    // On the fifth failure the count returns to 0 and LockedUntil becomes now plus
                    // LoginLockMinutes.
                    if (++t.Count >= MaxLoginTries) { t.Count = 0; t.LockedUntil = now.AddMinutes(LoginLockMinutes); }
                }
                throw;
            } catch {
                apps.Dispose();
                throw;
            }
            // A successful sign-in clears the address's count of wrong tries.
            lock (tries) tries.Remove(from);
            byte[] raw = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            StringBuilder token = new StringBuilder();
            // 32 random bytes become 64 lowercase hex characters, which form the cookie token and
            // the dictionary key.
            foreach (byte b in raw) token.Append(b.ToString("x2"));
            Session session = new Session { App = apps, LastUsed = now };
            lock (sessions) {
                DropIdle();
                // Idle sessions are dropped first, so people who have gone home do not count
                // against the limit.
                if (sessions.Count >= MaxSessions) { apps.Dispose(); throw AppException.Conflict("Too many people are signed in through the link. Log out on a device that is not in use."); }
                sessions[token.ToString()] = session;
            }
            Response ok = State(session);
            // The cookie lives as long as the idle limit, 8 × 3600 = 28800 seconds. HttpOnly keeps
            // it away from page scripts, and SameSite=Strict keeps other sites' requests from
            // carrying it.
            ok.SetCookie = CookieName + "=" + token + "; Path=/; HttpOnly; SameSite=Strict; Max-Age=" + (IdleHours * 3600);
            return ok;
        }

        Session Find(Request request, out string token) {
            token = null;
            foreach (string part in request.Header("Cookie").Split(';')) {
                string piece = part.Trim();
                // If the name appears more than once, the last matching piece wins.
                if (piece.StartsWith(CookieName + "=", StringComparison.Ordinal)) token = piece.Substring(CookieName.Length + 1);
            }
            if (string.IsNullOrEmpty(token)) return null;
            lock (sessions) {
                DropIdle();
                Session session;
                if (!sessions.TryGetValue(token, out session)) return null;
                // Every lookup refreshes LastUsed, so any activity keeps the session alive.
                session.LastUsed = DateTime.UtcNow;
                return session;
            }
        }

        /// <summary>
        /// The caller must hold the sessions lock. Keys are collected first because the dictionary
        /// cannot change while it is being enumerated. With the limit at 8 hours, a session last
        /// used 8 hours and 1 minute ago is dropped.
        /// </summary>
        void DropIdle() {
            DateTime cutoff = DateTime.UtcNow.AddHours(-IdleHours);
            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, Session> item in sessions) if (item.Value.LastUsed < cutoff) stale.Add(item.Key);
            foreach (string key in stale) {
                Session session = sessions[key];
                sessions.Remove(key);
                // Taking the session's own lock waits for any request still using its services
                // before they close.
                lock (session) session.App.Dispose();
            }
        }

        Response State(Session session) {
            string store;
            // A store with no name yet is sent as an empty string.
            lock (shared) store = shared.Db.ScalarString("SELECT store_name FROM store WHERE id = 1") ?? "";
            Dictionary<string, object> state = Json.Obj("store", store, "version", appVersion, "user", null);
            if (session != null) {
                lock (session) {
                    UserInfo user = session.App.CurrentUser;
                    if (user != null) state["user"] = Json.Obj("name", user.Name, "owner", user.IsOwner);
                }
                List<object> modes = new List<object>();
                // Each payment mode is sent with its stored value and a label for display.
                foreach (string mode in PaymentModes.All) modes.Add(Json.Obj("value", mode, "label", PaymentModes.Label(mode)));
                state["payment_modes"] = modes;
                // The register and counselling options, so the page never has to
                // know what they are called.
                state["genders"] = new List<object>(BillingService.Genders);
                state["id_proofs"] = new List<object>(BillingService.IdProofs);
                state["counsel_when"] = new List<object>(BillingService.CounselWhenChoices);
                state["counsel_times"] = new List<object>(BillingService.CounselTimesChoices);
            }
            return Send(state);
        }

        static Response Search(AppServices app, Request request) {
            string query;
            // A missing q is passed on to Search as null.
            request.Query.TryGetValue("q", out query);
            List<object> items = new List<object>();
            foreach (SearchResult result in app.Inventory.Search(query)) items.Add(Describe(app, result));
            return Send(Json.Obj("items", items));
        }

        static Response FindBarcode(AppServices app, Request request) {
            string code;
            request.Query.TryGetValue("code", out code);
            SearchResult result = app.Inventory.ByBarcode(code);
            // The code is sent back trimmed; item is null when no medicine has that barcode.
            return Send(Json.Obj("item", result == null ? null : Describe(app, result), "code", (code ?? "").Trim()));
        }

        static Response SaveBarcode(AppServices app, Dictionary<string, object> body) {
            // A missing medicine_id is sent on as 0.
            app.Inventory.SetBarcode(Json.Long(body, "medicine_id", 0), Json.Text(body, "code"));
            return Send(Json.Obj("ok", true));
        }

        static Response Suppliers(AppServices app) {
            List<object> suppliers = new List<object>();
            foreach (Supplier supplier in app.Suppliers.List()) suppliers.Add(Json.Obj("id", supplier.Id, "name", supplier.Name));
            return Send(Json.Obj("suppliers", suppliers, "required", new List<object>(app.Inventory.RestockRequired())));
        }

        static Response Restock(AppServices app, Dictionary<string, object> body) {
            // A supplier_id that is missing or 0 is recorded as no supplier.
            long supplierId = Json.Long(body, "supplier_id", 0);
            RestockResult added = app.Inventory.Restock(new RestockInput {
                MedicineId = Json.Long(body, "medicine_id", 0),
                BatchNo = Json.Text(body, "batch_no"),
                Expiry = Json.Text(body, "expiry"),
                Qty = Json.Text(body, "qty"),
                Mrp = Json.Text(body, "mrp"),
                Cost = Json.Text(body, "cost"),
                SupplierId = supplierId > 0 ? (long?)supplierId : null,
                InvoiceNo = Json.Text(body, "invoice_no"),
                Note = "Added from a phone or another computer",
            });
            // The medicine is read again after the restock, so the reply shows the stock as it now
            // stands.
            Medicine medicine = app.Inventory.GetMedicine(added.MedicineId).Medicine;
            return Send(Json.Obj("ok", true, "name", medicine.DisplayName, "stock", medicine.Stock));
        }

        static Response Customer(AppServices app, Request request) {
            string mobile;
            request.Query.TryGetValue("mobile", out mobile);
            mobile = (mobile ?? "").Trim();
            string name = "";
            // Only a 10-character mobile is looked up, and only a customer whose mobile equals it
            // exactly supplies a name; otherwise the name is empty.
            if (mobile.Length == 10) foreach (Customer customer in app.Customers.List(mobile)) if (customer.Mobile == mobile) { name = customer.Name; break; }
            return Send(Json.Obj("name", name));
        }

        static Dictionary<string, object> Describe(AppServices app, SearchResult result) {
            Medicine medicine = result.Medicine;
            CounselSuggestion tip = app.Billing.SuggestCounselling(medicine);
            // The price comes from the first sellable batch, or 0 when there is none, which leaves
            // both mrp and unit_mrp empty.
            long mrp = result.SellableBatches.Count > 0 ? result.SellableBatches[0].MrpPaise : 0;
            // For loose-selling medicines the unit price is derived from the pack MRP and the
            // number of units per pack; otherwise it is the pack MRP.
            long unitMrp = medicine.SellsLoose ? Pricing.UnitMrp(mrp, medicine.UnitsPerPack) : mrp;
            return Json.Obj(
                "id", medicine.Id, "name", medicine.Name, "generic", medicine.GenericName ?? "", "pack", medicine.Pack ?? "",
                "form", medicine.Form ?? "", "schedule", medicine.Schedule ?? "", "rack", medicine.Rack ?? "",
                "stock", medicine.Stock, "loose_stock", medicine.LooseStock, "in_stock", medicine.InStock,
                "sells_loose", medicine.SellsLoose, "units_per_pack", medicine.UnitsPerPack,
                "unit", medicine.UnitName, "pack_name", medicine.PackName,
                "mrp", mrp > 0 ? Money.Format(mrp) : "",
                "unit_mrp", mrp > 0 ? Money.Format(unitMrp) : "",
                "expiry", medicine.NextExpiry ?? "",
                "counsel_when", tip != null ? tip.When : "", "counsel_how", tip != null ? tip.How : ""
            );
        }

        /// <summary>
        /// Items whose id is not found for billing are skipped. needs holds the strictest schedule
        /// in the cart, X over H1 over none: a cart of H1, X, H1 ends with "X".
        /// </summary>
        static List<CartLine> Cart(AppServices app, Dictionary<string, object> body, out string needs) {
            needs = "";
            List<CartLine> cart = new List<CartLine>();
            foreach (object raw in Json.List(body, "items")) {
                SearchResult result = app.Inventory.ForBilling(Json.Long(raw, "id", 0));
                if (result == null) continue;
                if (result.Medicine.Schedule == "X") needs = "X";
                else if (result.Medicine.Schedule == "H1" && needs != "X") needs = "H1";
                cart.Add(new CartLine {
                    Item = result, Qty = Json.Text(raw, "qty"), DiscountPct = Json.Text(raw, "discount"), Loose = Json.Bool(raw, "loose"),
                    Price = Json.Text(raw, "price"), Counsel = Json.Bool(raw, "counsel"), CounselWhen = Json.Text(raw, "counsel_when"), CounselTimes = Json.Text(raw, "counsel_times"), CounselHow = Json.Text(raw, "counsel_how"),
                });
            }
            return cart;
        }

        static Response Preview(AppServices app, Dictionary<string, object> body) {
            string needs;
            List<CartLine> cart = Cart(app, body, out needs);
            BillPreview preview = BillingService.Preview(cart, Json.Text(body, "bill_discount"));
            // A medicine can appear in more than one preview line, so net amounts are summed per
            // medicine id. Two lines of net 5000 and 2500 for the same id give 7500 before
            // formatting.
            Dictionary<long, long> amounts = new Dictionary<long, long>();
            foreach (PreviewLine line in preview.Lines) {
                long have;
                amounts.TryGetValue(line.MedicineId, out have);
                amounts[line.MedicineId] = have + line.Amounts.Net;
            }
            List<object> lines = new List<object>();
            foreach (CartLine line in cart) {
                long id = line.Item.Medicine.Id;
                string error;
                preview.LineErrors.TryGetValue(id, out error);
                long amount;
                // If the same medicine is in the cart twice, each of its lines shows the combined
                // amount and that medicine's error.
                lines.Add(Json.Obj("id", id, "error", error ?? "", "amount", amounts.TryGetValue(id, out amount) ? Money.Format(amount) : "", "item", Describe(app, line.Item)));
            }
            BillTotals totals = preview.Totals;
            // discount and round_off are sent as empty strings when they are zero.
            return Send(Json.Obj(
                "lines", lines, "needs", needs,
                "gross", Money.Format(totals.Gross), "discount", totals.Discount > 0 ? Money.Format(totals.Discount) : "",
                "gst", Money.Format(totals.Gst), "round_off", totals.RoundOff != 0 ? Money.Format(totals.RoundOff) : "", "total", Money.Format(totals.Total)
            ));
        }

        static Response CreateBill(AppServices app, Dictionary<string, object> body) {
            BillInput input = new BillInput {
                CustomerName = Json.Text(body, "customer_name"), CustomerMobile = Json.Text(body, "customer_mobile"),
                DoctorName = Json.Text(body, "doctor_name"), PaymentMode = Json.Text(body, "payment_mode"), BillDiscountPct = Json.Text(body, "bill_discount"),
                PatientName = Json.Text(body, "patient_name"), PatientAddress = Json.Text(body, "patient_address"), PatientAge = Json.Text(body, "patient_age"), PatientGender = Json.Text(body, "patient_gender"),
                PrescriptionCopyKept = Json.Bool(body, "prescription_copy_kept"), DoctorAddress = Json.Text(body, "doctor_address"), DoctorRegNo = Json.Text(body, "doctor_reg_no"),
                PrescriptionDate = Json.Text(body, "prescription_date"), PatientIdType = Json.Text(body, "patient_id_type"), PatientIdNumber = Json.Text(body, "patient_id_number"),
                RequestId = null,
            };
            // Each item's fields are copied exactly as sent; all checks are left to CreateBill.
            foreach (object raw in Json.List(body, "items")) {
                input.Items.Add(new BillItemInput { MedicineId = Json.Long(raw, "id", 0), Qty = Json.Text(raw, "qty"), DiscountPct = Json.Text(raw, "discount"), Loose = Json.Bool(raw, "loose"), Price = Json.Text(raw, "price"),
                    Counsel = Json.Bool(raw, "counsel"), CounselWhen = Json.Text(raw, "counsel_when"), CounselTimes = Json.Text(raw, "counsel_times"), CounselHow = Json.Text(raw, "counsel_how") });
            }
            BillResult made = app.Billing.CreateBill(input);
            return Send(Json.Obj("id", made.Id, "bill_no", made.BillNo, "total", Money.Format(made.TotalPaise)));
        }

        static Response Bills(AppServices app) {
            // app.Today is used as both ends of the range, so only today's bills are listed.
            string today = app.Today;
            List<object> recent = new List<object>();
            foreach (Bill bill in app.Billing.ListBills(new BillQuery { From = today, To = today })) {
                if (recent.Count == RecentBills) break;
                // The time is characters 11 to 15 of CreatedAt, and only when it is at least 16
                // long; otherwise it is empty.
                recent.Add(Json.Obj("id", bill.Id, "bill_no", bill.BillNo, "customer", bill.CustomerName ?? "", "payment", bill.PaymentLabel, "total", Money.Format(bill.TotalPaise), "time", bill.CreatedAt != null && bill.CreatedAt.Length >= 16 ? bill.CreatedAt.Substring(11, 5) : ""));
            }
            return Send(Json.Obj("bills", recent));
        }

        static Response Invoice(AppServices app, long billId) {
            BillDetail detail = app.Billing.GetBill(billId);
            // The logo is fetched only when the bill's store says it has one.
            ImageData logo = detail.Store != null && detail.Store.HasLogo ? app.Store.GetLogo() : null;
            // Embedded as a data URI, so the invoice's img-src data: policy lets it show without
            // another request.
            string logoUri = logo != null ? "data:" + logo.Mime + ";base64," + Convert.ToBase64String(logo.Bytes) : null;
            return new Response {
                ContentType = "text/html; charset=utf-8",
                Body = Encoding.UTF8.GetBytes(BillingService.InvoiceHtml(detail, logoUri)),
                Policy = "default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; img-src data:; frame-ancestors 'none'",
            };
        }

        static Response Send(object value) { return new Response { Body = Encoding.UTF8.GetBytes(Json.Write(value)) }; }
        /// <summary>
        /// Errors share the JSON shape {error, field}, so the page can point at the field it names.
        /// </summary>
        static Response Fail(int status, string message, string field = "") { Response r = Send(Json.Obj("error", message, "field", field)); r.Status = status; return r; }
        /// <summary>
        /// Used only before routing, where the reply is plain text rather than JSON.
        /// </summary>
        static Response Plain(int status, string message) { return new Response { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(message) }; }

        /// <summary>Built from the page's own script and style, each allowed
        /// by its SHA-256 fingerprint rather than trusted wholesale.</summary>
        static string PagePolicy(string page) {
            // Only the first script block and the first style block are fingerprinted. Without a
            // script block, script-src allows only 'self', which still covers /scan.js; without a
            // style block, style-src is 'none'.
            string scripts = Between(page, "<script>", "</script>");
            string styles = Between(page, "<style>", "</style>");
            return "default-src 'none'; connect-src 'self'; img-src 'self' data: blob:; base-uri 'none'; form-action 'none'; frame-ancestors 'none'; script-src 'self' "
                + (scripts != null ? "'sha256-" + Fingerprint(scripts) + "'" : "")
                + "; style-src " + (styles != null ? "'sha256-" + Fingerprint(styles) + "'" : "'none'");
        }

        static string Between(string text, string open, string close) {
            int start = text.IndexOf(open, StringComparison.Ordinal);
            int end = start < 0 ? -1 : text.IndexOf(close, start + open.Length, StringComparison.Ordinal);
            // Returns null if either marker is missing; Between("a<b>x</b>", "<b>", "</b>") gives
            // "x".
            return end < 0 ? null : text.Substring(start + open.Length, end - start - open.Length);
        }

        static string Fingerprint(string text) {
            // The base64 of the SHA-256 of the text's UTF-8 bytes, the form that CSP hash sources
            // use.
            using (SHA256 hash = SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// LastUsed is in UTC and is compared against DropIdle's UTC cutoff.
        /// </summary>
        sealed class Session { public AppServices App; public DateTime LastUsed; }
        /// <summary>
        /// Count goes back to 0 whenever a lock is set.
        /// </summary>
        sealed class Tries { public int Count; public DateTime LockedUntil; }

        /// <summary>
        /// Header names are matched case-insensitively and query names case-sensitively; Header
        /// returns an empty string for a missing header, never null.
        /// </summary>
        sealed class Request {
            public string Method, Path;
            public IPAddress From;
            public readonly Dictionary<string, string> Query = new Dictionary<string, string>();
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body = "";
            public string Header(string name) { string value; return Headers.TryGetValue(name, out value) ? value : ""; }
        }

        /// <summary>
        /// By default a reply is a 200 with JSON content, an empty body and a deny-all policy.
        /// </summary>
        sealed class Response {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public string SetCookie;
            public byte[] Body = new byte[0];
            public string Policy = "default-src 'none'; frame-ancestors 'none'";
        }
    }
}
