/*
 * Runs SQL for other computers against a store file that only this computer opens, over an
 * authenticated and encrypted TCP connection. LanChannel does the handshake and framing: the
 * client sends a marker and a random number, the server answers with its own, and both turn the
 * connection code and the two numbers into the same keys, so a wrong code first shows when a
 * message fails its check. LanServer accepts connections, gives each a thread and its own Db, and
 * answers one request per message through Handle. RemoteLink is the client side: it encodes each
 * statement in the layout Handle parses, decodes the status byte and reopens after a failure. Per
 * connection, each side alternates Send and Receive in the same order, because the message
 * counters must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QuavaNex.Core
{
    // QuavaNex shares one store between computers by sending SQL over the
    // network to the computer whose disk holds the store file, for that
    // computer's own SQLite engine to run. The file itself never travels.
    //
    // The computers are not individually known to the store, so instead of a
    // registered list each one proves knowledge of a connection code. The code
    // goes through PBKDF2 with both sides' random numbers, produces a key per
    // direction and one to encrypt with, and every message carries a counter
    // under its own direction's key. That encrypts, authenticates and stops
    // replay, with AES and HMAC-SHA256.

    internal sealed class LanChannel
    {
        /// <summary>
        /// PBKDF2 rounds for the master key. Both ends must use the same count, or their keys
        /// differ and the first authenticated message fails.
        /// </summary>
        private const int KeyIterations = 10000;
        private readonly Stream stream;
        private readonly byte[] encryptKey;
        private readonly byte[] sendKey;
        private readonly byte[] receiveKey;
        /// <summary>
        /// Per-direction message counters, starting at 0 and going up by one per message. They are
        /// bound into each tag, so both sides must send and receive in the same order.
        /// </summary>
        private long sent, received;

        /// <summary>
        /// Turns the 32-byte master into three 32-byte HMAC-SHA256 outputs. The two direction keys
        /// are swapped between roles, so the server's send key is the client's receive key and the
        /// other way round. A message reflected back to the computer that sent it is checked under
        /// the wrong key and fails.
        /// </summary>
        private LanChannel(Stream stream, byte[] master, bool server)
        {
            this.stream = stream;
            encryptKey = Derive(master, "encrypt");
            byte[] fromClient = Derive(master, "to-server");
            byte[] fromServer = Derive(master, "to-client");
            sendKey = server ? fromServer : fromClient;
            receiveKey = server ? fromClient : fromServer;
        }

        /// <summary>
        /// Client half of the handshake: writes the marker and a fresh 16-byte random number, then
        /// blocks until the server's 16 bytes arrive. No secret crosses the wire here, and a wrong
        /// code is not detected yet.
        /// </summary>
        public static LanChannel Client(Stream stream, string code)
        {
            byte[] nonceClient = Random(16);
            stream.Write(LanWire.Magic, 0, LanWire.Magic.Length);
            stream.Write(nonceClient, 0, nonceClient.Length);
            stream.Flush();
            byte[] nonceServer = new byte[16];
            LanWire.ReadFully(stream, nonceServer, 16);
            return new LanChannel(stream, Master(code, nonceClient, nonceServer), false);
        }

        /// <summary>
        /// Server half of the handshake. It must read the marker and the client's number before
        /// sending its own, because the client writes first and only then reads.
        /// </summary>
        public static LanChannel Server(Stream stream, string code)
        {
            byte[] header = new byte[LanWire.Magic.Length];
            LanWire.ReadFully(stream, header, header.Length);
            // Any byte differing from the marker ends the connection before the server sends
            // anything.
            for (int i = 0; i < header.Length; i++)
            {
                if (header[i] != LanWire.Magic[i])
                {
                    throw new InvalidDataException("Not a QuavaNex computer.");
                }
            }

            byte[] nonceClient = new byte[16];
            LanWire.ReadFully(stream, nonceClient, 16);
            byte[] nonceServer = Random(16);
            stream.Write(nonceServer, 0, nonceServer.Length);
            stream.Flush();
            return new LanChannel(stream, Master(code, nonceClient, nonceServer), true);
        }

        /// <summary>
        /// The salt is the 16-byte ASCII label followed by the client's and then the server's
        /// random number, 48 bytes in all. Both sides must put the two numbers in this order. Fresh
        /// numbers on every connection give fresh keys even when the code is unchanged.
        /// </summary>
        private static byte[] Master(string code, byte[] clientNonce, byte[] serverNonce)
        {
            byte[] label = Encoding.ASCII.GetBytes("QuavaNex LAN 1");
            byte[] salt = new byte[label.Length + 32];
            Buffer.BlockCopy(label, 0, salt, 0, label.Length);
            Buffer.BlockCopy(clientNonce, 0, salt, label.Length, 16);
            Buffer.BlockCopy(serverNonce, 0, salt, label.Length + 16, 16);
            return AuthService.Pbkdf2Sha256(Encoding.UTF8.GetBytes(LanWire.NormaliseCode(code)), salt, KeyIterations, 32);
        }

        /// <summary>
        /// One HMAC-SHA256 over the purpose text gives a separate 32-byte key per purpose.
        /// encryptKey is therefore an AES-256 key.
        /// </summary>
        private static byte[] Derive(byte[] master, string purpose)
        {
            using (HMACSHA256 h = new HMACSHA256(master))
            {
                return h.ComputeHash(Encoding.ASCII.GetBytes(purpose));
            }
        }

        private static byte[] Random(int count)
        {
            byte[] b = new byte[count];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create())
            {
                r.GetBytes(b);
            }
            return b;
        }

        /// <summary>
        /// Encrypts with a fresh random IV on every call, then authenticates the IV and ciphertext
        /// under the send key and the current counter. Example: a 5-byte payload pads to a 16-byte
        /// block, giving 4+16+16+32 = 68 bytes on the wire with 64 in the length field. A 16-byte
        /// payload gains a whole padding block and becomes 32 bytes of ciphertext.
        /// </summary>
        public void Send(byte[] payload)
        {
            byte[] iv = Random(16);
            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform t = aes.CreateEncryptor(encryptKey, iv))
                {
                    cipher = t.TransformFinalBlock(payload, 0, payload.Length);
                }
            }

            // Post-increment, so the first message is signed with counter 0. Receive on the other
            // side must use the same counter for it.
            byte[] tag = Sign(sendKey, sent++, iv, cipher);
            // Frame layout: 4-byte big-endian length of everything after it, then IV, ciphertext
            // and tag. The length does not count its own 4 bytes.
            byte[] message = new byte[4 + 16 + cipher.Length + 32];
            int length = message.Length - 4;
            message[0] = (byte)(length >> 24);
            message[1] = (byte)(length >> 16);
            message[2] = (byte)(length >> 8);
            message[3] = (byte)length;
            Buffer.BlockCopy(iv, 0, message, 4, 16);
            Buffer.BlockCopy(cipher, 0, message, 20, cipher.Length);
            Buffer.BlockCopy(tag, 0, message, 20 + cipher.Length, 32);
            stream.Write(message, 0, message.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads one frame, checks its tag against the expected counter, and only then decrypts.
        /// The counter advances even when the check fails, so the channel is unusable after any
        /// exception; every caller here closes the connection then.
        /// </summary>
        public byte[] Receive()
        {
            byte[] prefix = new byte[4];
            LanWire.ReadFully(stream, prefix, 4);
            int length = (prefix[0] << 24) | (prefix[1] << 16) | (prefix[2] << 8) | prefix[3];
            // 64 is the smallest possible frame: 16 IV, one 16-byte block and 32 tag. The upper
            // limit stops a corrupt or hostile prefix from allocating more than 64 MiB.
            if (length < 64 || length > 64 * 1024 * 1024)
            {
                throw new InvalidDataException("Bad message size.");
            }

            byte[] frame = new byte[length];
            LanWire.ReadFully(stream, frame, length);
            byte[] iv = new byte[16];
            // Whatever lies between the IV and the last 32 bytes is the ciphertext. A 64-byte
            // frame leaves 16 bytes.
            byte[] cipher = new byte[length - 48];
            Buffer.BlockCopy(frame, 0, iv, 0, 16);
            Buffer.BlockCopy(frame, 16, cipher, 0, cipher.Length);

            byte[] expected = Sign(receiveKey, received++, iv, cipher);
            int difference = 0;
            // All 32 bytes are XORed and ORed together without stopping at the first difference.
            // Any mismatch leaves a non-zero result.
            for (int i = 0; i < 32; i++)
            {
                difference |= expected[i] ^ frame[length - 32 + i];
            }
            if (difference != 0)
            {
                // Wrong code, or a computer that was not where we thought it was.
                throw new CryptographicException("The connection code does not match.");
            }

            // Decryption runs only on authenticated data. A ciphertext that is not a whole number
            // of blocks has already failed the tag check, since the sender always produces whole
            // blocks.
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform t = aes.CreateDecryptor(encryptKey, iv))
                {
                    return t.TransformFinalBlock(cipher, 0, cipher.Length);
                }
            }
        }

        private static byte[] Sign(byte[] key, long counter, byte[] iv, byte[] cipher)
        {
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                // The counter goes first so replaying a captured message, which
                // carries the counter it was sent under, cannot pass for a new one.
                byte[] data = new byte[8 + iv.Length + cipher.Length];
                // Counter bytes go in little-endian order, lowest byte first. Both directions use
                // this same encoding.
                for (int i = 0; i < 8; i++)
                {
                    data[i] = (byte)(counter >> (8 * i));
                }
                Buffer.BlockCopy(iv, 0, data, 8, iv.Length);
                Buffer.BlockCopy(cipher, 0, data, 8 + iv.Length, cipher.Length);
                return h.ComputeHash(data);
            }
        }
    }

    // The server: shares the one database file it has open.
    public sealed class LanServer : IDisposable
    {
        /// <summary>
        /// RemoteLink.Connect falls back to this when given a port of zero or below, so both sides
        /// agree without any setting.
        /// </summary>
        public const int DefaultPort = 47815;
        private readonly string databasePath;
        private readonly string code;
        private readonly TcpListener listener;
        /// <summary>
        /// Only connections that passed the hello are listed. The list is locked on every use
        /// because client threads, Dispose and Connected all reach it.
        /// </summary>
        private readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Written by Dispose and read by the accept and client threads without a lock. volatile
        /// makes each read see the latest write.
        /// </summary>
        private volatile bool stopped;
        public int Port { get; }
        /// <summary>
        /// Counts authenticated computers only, not ones still in the handshake.
        /// </summary>
        public int Connected { get { lock (clients) return clients.Count; } }

        private LanServer(string databasePath, string code, TcpListener listener)
        {
            this.databasePath = databasePath;
            this.code = code;
            this.listener = listener;
            // Read back from the bound socket, so a port of 0 reports the one the system actually
            // chose.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // loopbackOnly listens on this computer alone instead of on every network.
        public static LanServer Start(string databasePath, string code, int port = DefaultPort, bool loopbackOnly = false)
        {
            // The same at-least-8 rule is applied again in RemoteLink.Connect, so neither side
            // accepts a shorter code.
            if (LanWire.NormaliseCode(code).Length < 8)
            {
                throw AppException.Conflict("The connection code must have at least 8 letters or digits.", null);
            }

            // IPAddress.Any accepts on every network interface, and Loopback only from this
            // computer.
            TcpListener listener = new TcpListener(loopbackOnly ? IPAddress.Loopback : IPAddress.Any, port);
            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                throw AppException.Conflict("This computer could not start sharing (port " + port + "): " + ex.Message, null);
            }

            LanServer server = new LanServer(databasePath, code, listener);
            // A background thread, so an open listener does not keep the process alive on exit.
            new Thread(server.Accept) { IsBackground = true, Name = "QuavaNex LAN" }.Start();
            return server;
        }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, which ends Accept.
        /// Closing each registered socket makes its blocked Receive throw, which ends that Serve.
        /// The finally block there then rolls back any open write and unregisters the client.
        /// </summary>
        public void Dispose()
        {
            stopped = true;
            try
            {
                listener.Stop();
            }
            catch (SocketException)
            {
            }

            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }

        /// <summary>
        /// Loops until stopped. Any of the three exceptions means the listener was stopped or
        /// closed, so the loop exits instead of retrying.
        /// </summary>
        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }

                // client is declared inside the loop, so each thread's lambda keeps its own
                // connection. A slow or stuck computer blocks only its own thread.
                new Thread(() => Serve(client)) { IsBackground = true, Name = "QuavaNex LAN client" }.Start();
            }
        }

        /// <summary>
        /// Runs one computer's whole session: handshake, hello, then a strict request/reply loop
        /// until the peer leaves, Dispose runs or an error occurs. Every expected failure is caught
        /// here and only closes this connection.
        /// </summary>
        private void Serve(TcpClient client)
        {
            bool registered = false;
            try
            {
                client.NoDelay = true;
                // Ten seconds for the handshake and hello, so a connection that never speaks
                // cannot hold a thread forever.
                client.ReceiveTimeout = 10000;
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                // Any CryptographicException thrown by the first Receive here comes from a failed
                // tag, which in practice is a different code.
                LanChannel channel = LanChannel.Server(client.GetStream(), code);

                byte[] hello;
                try
                {
                    hello = channel.Receive();
                }
                catch (CryptographicException)
                {
                    // The wrong code. Held for a moment before closing, so a
                    // forgotten-code guesser is not answered instantly.
                    Thread.Sleep(700);
                    return;
                }

                using (BinaryReader r = new BinaryReader(new MemoryStream(hello)))
                {
                    // The hello must be status byte 0 and then protocol version 1, matching what
                    // RemoteLink.Open sends. Anything else closes the connection without a reply.
                    if (r.ReadByte() != 0 || r.ReadInt32() != 1)
                    {
                        return;
                    }
                }

                // Each computer gets its own connection rather than sharing one,
                // so one computer's transaction is not mixed with another's.
                using (Db db = Db.Open(databasePath))
                {
                    using (MemoryStream mem = new MemoryStream())
                    using (BinaryWriter w = new BinaryWriter(mem))
                    {
                        w.Write((byte)0);
                        // Reply layout: status 0, the store's user_version as an int, then the
                        // store name. A store without row 1 sends an empty name instead of null.
                        w.Write((int)db.ScalarLong("PRAGMA user_version"));
                        LanWire.WriteText(w, db.ScalarString("SELECT store_name FROM store WHERE id = 1") ?? "");
                        w.Flush();
                        channel.Send(mem.ToArray());
                    }

                    // Registered only after the reply is sent, so Connected and Dispose see only
                    // fully connected computers. The registered flag tells the finally block
                    // whether removal is needed.
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    registered = true;

                    // True while this computer is inside a write.
                    bool holding = false;
                    try
                    {
                        while (!stopped)
                        {
                            // Between requests there is no deadline. Inside a
                            // write, each request still gets twenty seconds.
                            client.ReceiveTimeout = holding ? 20000 : 0;
                            // One request, then exactly one reply, keeping the two counters in
                            // step. Handle turns SQL errors into a reply, so only transport or
                            // framing failures leave this loop.
                            byte[] frame = channel.Receive();
                            channel.Send(Handle(db, frame, ref holding));
                        }
                    }
                    finally
                    {
                        // A computer that let go without finishing a write would
                        // otherwise leave the file locked, so its work is undone.
                        if (holding)
                        {
                            try
                            {
                                // A failed rollback is ignored, because the connection closes
                                // either way and Db is disposed next.
                                db.ExecuteScript("ROLLBACK");
                            }
                            catch (SqliteException)
                            {
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
                // A client going away is normal here.
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidDataException)
            {
            }
            catch (CryptographicException)
            {
            }
            catch (SqliteException)
            {
                // Only this one computer's connection is closed over it; the
                // others are unaffected.
            }
            finally
            {
                // Removal happens only if registration happened. The socket is closed on every
                // path, including the wrong-code return.
                if (registered)
                {
                    lock (clients)
                    {
                        clients.Remove(client);
                    }
                }

                client.Close();
            }
        }

        /// <summary>
        /// Decodes one request and returns one reply that always starts with a status byte: 0
        /// success, 1 SQLite error with extended code and message, 2 refused. A request that is too
        /// short throws EndOfStreamException, which derives from IOException, so Serve drops the
        /// connection. inTransaction is the caller's holding flag, updated only by operation 7.
        /// </summary>
        private static byte[] Handle(Db db, byte[] request, ref bool inTransaction)
        {
            using (MemoryStream mem = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(mem))
            {
                using (BinaryReader r = new BinaryReader(new MemoryStream(request)))
                {
                    try
                    {
                        // Request layout: operation byte, SQL text, argument count, then that many
                        // values. It must match RemoteLink.Call's encoding.
                        byte operation = r.ReadByte();
                        string sql = LanWire.ReadText(r);
                        int argCount = r.ReadInt32();
                        object[] args = new object[argCount];
                        for (int i = 0; i < argCount; i++)
                        {
                            args[i] = LanWire.ReadValue(r);
                        }

                        // Operation 7 skips Allowed and accepts only these three exact commands,
                        // compared after trimming and upper-casing. For example " begin immediate
                        // " becomes "BEGIN IMMEDIATE" and runs. "BEGIN" alone is refused.
                        if (operation == 7)
                        {
                            // A whole operation stays together across requests,
                            // in this one connection.
                            string command = sql.Trim().ToUpperInvariant();
                            if (command != "BEGIN IMMEDIATE" && command != "COMMIT" && command != "ROLLBACK")
                            {
                                return Refuse();
                            }
                            db.ExecuteScript(command);
                            // Set only after ExecuteScript succeeds. BEGIN IMMEDIATE makes it
                            // true, and COMMIT or ROLLBACK make it false. A failed command leaves
                            // it unchanged.
                            inTransaction = command == "BEGIN IMMEDIATE";
                            w.Write((byte)0);
                        }
                        else
                        {
                            // Only statements of the allowed shapes are run.
                            if (!Allowed(sql))
                            {
                                return Refuse();
                            }
                            // Success replies per operation, after status 0: 1 the affected row
                            // count (int), 2 the new id (long), 3 a row count and the rows, 4 a
                            // found flag and maybe one row, 5 a long, 6 a present flag and maybe
                            // text. Any other code is refused.
                            switch (operation)
                            {
                                case 1:
                                    int rows = db.Execute(sql, args);
                                    w.Write((byte)0);
                                    w.Write(rows);
                                    break;
                                case 2:
                                    long id = db.Insert(sql, args);
                                    w.Write((byte)0);
                                    w.Write(id);
                                    break;
                                case 3:
                                    List<Row> rowList = db.Query(sql, args);
                                    w.Write((byte)0);
                                    w.Write(rowList.Count);
                                    foreach (Row rw in rowList)
                                    {
                                        LanWire.WriteRow(w, rw);
                                    }
                                    break;
                                case 4:
                                    Row one = db.QueryOne(sql, args);
                                    w.Write((byte)0);
                                    w.Write(one != null);
                                    if (one != null)
                                    {
                                        LanWire.WriteRow(w, one);
                                    }
                                    break;
                                case 5:
                                    long value = db.ScalarLong(sql, args);
                                    w.Write((byte)0);
                                    w.Write(value);
                                    break;
                                case 6:
                                    string text = db.ScalarString(sql, args);
                                    w.Write((byte)0);
                                    w.Write(text != null);
                                    if (text != null)
                                    {
                                        LanWire.WriteText(w, text);
                                    }
                                    break;
                                default:
                                    return Refuse();
                            }
                        }
                    }
                    catch (SqliteException ex)
                    {
                        // Drops anything already written, such as a status 0 and part of a row
                        // list, so the error reply starts cleanly with status 1.
                        mem.SetLength(0);
                        w.Write((byte)1);
                        w.Write(ex.ExtendedCode);
                        LanWire.WriteText(w, ex.Message);
                    }
                }

                w.Flush();
                return mem.ToArray();
            }
        }

        /// <summary>
        /// A single byte 2, which RemoteLink.Call reports as a refused request.
        /// </summary>
        private static byte[] Refuse()
        {
            return new byte[] { 2 };
        }

        // Only the shapes of SQL the client sends. Everything else, including the
        // SQL that manages the database file itself, is refused before it runs.
        private static bool Allowed(string sql)
        {
            string s = (sql ?? "").TrimStart().ToUpperInvariant();
            return s.StartsWith("SELECT", StringComparison.Ordinal)
                || s.StartsWith("INSERT", StringComparison.Ordinal)
                || s.StartsWith("UPDATE", StringComparison.Ordinal)
                || s.StartsWith("DELETE", StringComparison.Ordinal)
                || s.StartsWith("WITH", StringComparison.Ordinal)
                || s.Trim() == "PRAGMA USER_VERSION";
        }

        // Addresses a client can try, for showing on the sharing screen.
        public static List<string> LocalAddresses()
        {
            // IPv4 addresses of this host other than loopback. A name lookup failure returns an
            // empty list instead of throwing.
            List<string> addresses = new List<string>();
            try
            {
                foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                    {
                        addresses.Add(ip.ToString());
                    }
                }
            }
            catch (SocketException)
            {
            }
            return addresses;
        }

        // A code the shop can read aloud: letters and digits with nothing that
        // reads differently, in three groups.
        public static string NewCode()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] random = new byte[12];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create())
            {
                r.GetBytes(random);
            }

            StringBuilder code = new StringBuilder();
            for (int i = 0; i < random.Length; i++)
            {
                // A dash goes before characters 4 and 8, giving the form XXXX-XXXX-XXXX: 12
                // symbols and 14 characters.
                if (i > 0 && i % 4 == 0)
                {
                    code.Append('-');
                }
                // 256 is a multiple of 32, so each byte maps to every symbol equally often and
                // each symbol carries 5 bits, 60 bits per code.
                code.Append(alphabet[random[i] % alphabet.Length]);
            }
            return code.ToString();
        }
    }

    // Each request is sent to the computer that has the store file instead, and
    // that computer answers for everyone.
    public sealed class RemoteLink : IDisposable
    {
        /// <summary>
        /// Kept so Call can reopen with the same code after a failure.
        /// </summary>
        private readonly string code;
        private TcpClient client;
        private LanChannel channel;
        /// <summary>
        /// True after a successful BEGIN IMMEDIATE until COMMIT or ROLLBACK, and reset by every
        /// Open. A reconnect always starts outside a write, since the server rolls back the old
        /// connection's write when it ends.
        /// </summary>
        private bool inTransaction;

        public string Host { get; }
        public int Port { get; }
        /// <summary>
        /// Both come from the server's hello reply and are refreshed on every reopen.
        /// </summary>
        public string StoreName { get; private set; }
        public int SchemaVersion { get; private set; }

        private RemoteLink(string host, int port, string code)
        {
            Host = host;
            Port = port;
            this.code = code;
        }

        /// <summary>
        /// Checks its input before any network work. An empty host or a code shorter than 8 after
        /// normalising fails at once. A failed connect surfaces as an AppException from Open.
        /// </summary>
        public static RemoteLink Connect(string host, int port, string code, int timeoutMs = 5000)
        {
            host = (host ?? "").Trim();
            if (host.Length == 0)
            {
                throw new AppException("Enter the main computer's address.", "host", ErrorKind.Invalid);
            }

            if (LanWire.NormaliseCode(code).Length < 8)
            {
                throw new AppException("Enter the connection code shown on the main computer.", "code", ErrorKind.Invalid);
            }

            // A port of zero or below means the server's default port.
            RemoteLink link = new RemoteLink(host, port <= 0 ? LanServer.DefaultPort : port, code);
            link.Open(timeoutMs);
            return link;
        }

        private const string Unreachable = "The store's main computer cannot be reached. Check that QuavaNex is open there and both computers are on the shop's network.";

        /// <summary>
        /// Connects, runs the handshake and hello, and only then fills client and channel. A
        /// failure at any step leaves them null, so the next Call tries again from scratch. Socket
        /// and I/O failures become the unreachable message, and a failed first reply becomes the
        /// wrong-code message.
        /// </summary>
        private void Open(int timeoutMs)
        {
            // Drops any earlier connection first, so a reopen never leaves an old socket open.
            Close();
            TcpClient t = new TcpClient { NoDelay = true };
            try
            {
                // Connecting by hand, rather than through TcpClient's own
                // constructor, is so that an address nobody is answering at gives
                // the message above after the given timeout.
                IAsyncResult reach = t.BeginConnect(Host, Port, null, null);
                // A timed-out wait and a connection that completed with an error are treated the
                // same and both reported as unreachable.
                if (!reach.AsyncWaitHandle.WaitOne(timeoutMs) || !t.Connected)
                {
                    t.Close();
                    throw new AppException(Unreachable, "host", ErrorKind.Conflict);
                }
                t.EndConnect(reach);
                // Twenty seconds matches the per-request limit the server applies inside a write.
                t.ReceiveTimeout = 20000;
                t.SendTimeout = 20000;
                LanChannel ch = LanChannel.Client(t.GetStream(), code);

                const int Version = 1;
                byte[] hello;
                using (MemoryStream mem = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(mem))
                {
                    // Hello layout: status byte 0, then the protocol version the server checks for
                    // (1).
                    w.Write((byte)0);
                    w.Write(Version);
                    w.Flush();
                    ch.Send(mem.ToArray());
                }

                try
                {
                    hello = ch.Receive();
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is CryptographicException)
                {
                    // The main computer hangs up on the wrong code, so that gets
                    // its own message.
                    t.Close();
                    throw new AppException("The connection code is not the one shown on the main computer.", "code", ErrorKind.Invalid);
                }

                using (BinaryReader r = new BinaryReader(new MemoryStream(hello)))
                {
                    // A non-zero status here means the server did not accept this computer, which
                    // is reported as unreachable.
                    if (r.ReadByte() != 0)
                    {
                        t.Close();
                        throw new AppException(Unreachable, "host", ErrorKind.Conflict);
                    }
                    SchemaVersion = r.ReadInt32();
                    StoreName = LanWire.ReadText(r);
                }

                // Assigned last, so a half-opened link is never seen as usable.
                client = t;
                channel = ch;
                inTransaction = false;
            }
            catch (SocketException)
            {
                t.Close();
                throw new AppException(Unreachable, "host", ErrorKind.Conflict);
            }
            catch (IOException)
            {
                t.Close();
                throw new AppException(Unreachable, "host", ErrorKind.Conflict);
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Nulling channel is what makes the next Call reopen.
        /// </summary>
        private void Close()
        {
            if (client != null)
            {
                client.Close();
            }
            client = null;
            channel = null;
        }

        public void Dispose()
        {
            Close();
        }

        // Asks the main computer to run one statement for this computer and ships
        // the answer back. A link closed by a failure reopens on the next call.
        internal BinaryReader Call(byte operation, string sql, object[] args)
        {
            // Reopens with a 5-second connect limit instead of whatever limit Connect was given.
            if (channel == null)
            {
                Open(5000);
            }

            byte[] request;
            using (MemoryStream mem = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(mem))
            {
                // Layout must match what Handle reads. A null argument array is sent as a count of
                // zero.
                w.Write(operation);
                LanWire.WriteText(w, sql);
                w.Write(args == null ? 0 : args.Length);
                if (args != null)
                {
                    foreach (object value in args)
                    {
                        LanWire.WriteValue(w, value);
                    }
                }
                w.Flush();
                request = mem.ToArray();
            }

            byte[] response;
            try
            {
                channel.Send(request);
                response = channel.Receive();
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is EndOfStreamException
                || ex is ObjectDisposedException || ex is CryptographicException)
            {
                // Letting a half-read response stay usable would put the next
                // message out of step, so a link that failed is closed.
                Close();
                throw new AppException(Unreachable, null, ErrorKind.Conflict);
            }

            // Set from the command text only after a reply arrived. The check is the same trimmed,
            // upper-cased comparison the server uses.
            if (operation == 7)
            {
                inTransaction = sql.Trim().ToUpperInvariant() == "BEGIN IMMEDIATE";
            }

            BinaryReader r = new BinaryReader(new MemoryStream(response));
            byte status = r.ReadByte();
            // A status 1 reply is rethrown as a local SqliteException with the server's extended
            // code and message, so callers handle remote and local errors alike.
            if (status == 1)
            {
                int code = r.ReadInt32();
                throw new SqliteException(LanWire.ReadText(r), code);
            }
            // Status 2, or any other non-zero status, is a refusal.
            if (status != 0)
            {
                throw new AppException("The main computer refused that request.", null, ErrorKind.Conflict);
            }

            // The reader is left just past status 0, positioned at the operation's payload in the
            // layout Handle wrote. The caller reads it and disposes it.
            return r;
        }

        /// <summary>
        /// Lets callers see whether this link is inside a write it opened.
        /// </summary>
        internal bool InTransaction { get { return inTransaction; } }
    }
}
