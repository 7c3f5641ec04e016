/*
 * Wraps the native SQLite library behind one Db type that either runs SQL on a local connection
 * handle or forwards the same call to the shop's host through a RemoteLink, so callers never
 * branch on where the data lives. Every public call checks remote first. Remote calls send a
 * LanWire op code with the SQL and arguments and read the reply, while local calls prepare a
 * Statement, bind the arguments, step it and read the values. Results come back as Row objects,
 * which are dictionaries keyed by column name that convert SQLite values on request. InTransaction
 * counts nesting on the Db instance, so only the outermost call begins and commits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace QuavaNex.Core
{
    /// <summary>An error reported by SQLite, including its extended error code.</summary>
    public sealed class SqliteException : Exception
    {
        public int ExtendedCode { get; }

        public SqliteException(string message, int extendedCode) : base(message)
        {
            ExtendedCode = extendedCode;
        }

        /// <summary>True for any constraint violation: UNIQUE, NOT NULL, FOREIGN KEY or CHECK.</summary>
        public bool IsConstraintViolation { get { return (ExtendedCode & 0xff) == SqliteNative.SQLITE_CONSTRAINT; } }
        /// <summary>
        /// Compares the full extended code, unlike IsConstraintViolation, which masks the subtype
        /// to its low 8 bits (2067 &amp; 0xff = 19). Only UNIQUE and PRIMARY KEY clashes count
        /// here, so a NOT NULL or FOREIGN KEY failure does not.
        /// </summary>
        public bool IsUniqueViolation { get { return ExtendedCode == UniqueViolation || ExtendedCode == PrimaryKeyViolation; } }

        public const int UniqueViolation = 2067;      // SQLITE_CONSTRAINT_UNIQUE
        public const int PrimaryKeyViolation = 1555;  // SQLITE_CONSTRAINT_PRIMARYKEY
    }

    /// <summary>One row of a query result, indexed by column name (case-insensitive).</summary>
    public sealed class Row
    {
        /// <summary>
        /// Keyed with the comparer chosen by whoever builds the Row; both Statement.ReadRow and
        /// LanWire.ReadRow use OrdinalIgnoreCase, so "BillNo" and "billno" find the same value.
        /// LanWire.WriteRow sends this dictionary through Values.
        /// </summary>
        private readonly Dictionary<string, object> values;

        internal Row(Dictionary<string, object> values) { this.values = values; }
        internal Dictionary<string, object> Values { get { return values; } }

        public bool Has(string column) { return values.ContainsKey(column); }

        public object this[string column]
        {
            get
            {
                object value;
                // A missing column throws rather than returning null, so a misspelt column name
                // cannot pass for a NULL value; use Has to test first.
                if (!values.TryGetValue(column, out value)) throw new KeyNotFoundException("Column '" + column + "' is not in the result set.");
                return value;
            }
        }

        public bool IsNull(string column) { return this[column] == null; }

        /// <summary>
        /// Reads 0 for NULL and truncates a REAL toward zero (12.9 → 12, −3.7 → −3). It parses text
        /// with the invariant culture and throws FormatException for non-numeric text.
        /// </summary>
        public long Long(string column)
        {
            object value = this[column];
            if (value == null) return 0;
            if (value is long) return (long)value;
            if (value is double) return (long)(double)value;
            if (value is string) return long.Parse((string)value, CultureInfo.InvariantCulture);
            throw new InvalidCastException("Column '" + column + "' is not a number.");
        }

        /// <summary>
        /// NLong and NDouble keep NULL apart from 0, which Long and Double cannot do.
        /// </summary>
        public long? NLong(string column) { return IsNull(column) ? default(long?) : Long(column); }

        /// <summary>
        /// checked makes a value outside the int range, such as 3,000,000,000, throw
        /// OverflowException instead of wrapping.
        /// </summary>
        public int Int(string column) { return checked((int)Long(column)); }

        public double Double(string column)
        {
            object value = this[column];
            if (value == null) return 0;
            if (value is double) return (double)value;
            if (value is long) return (long)value;
            if (value is string) return double.Parse((string)value, CultureInfo.InvariantCulture);
            throw new InvalidCastException("Column '" + column + "' is not a number.");
        }

        public double? NDouble(string column) { return IsNull(column) ? default(double?) : Double(column); }

        /// <summary>
        /// A REAL is truncated first, so 0.5 reads as false; NULL also reads as false.
        /// </summary>
        public bool Bool(string column) { return Long(column) != 0; }

        /// <summary>
        /// Turns every stored type into text: integers and reals in invariant format, and blobs
        /// decoded as UTF-8. Only NULL gives null, which Text maps to an empty string.
        /// </summary>
        public string Str(string column)
        {
            object value = this[column];
            if (value == null) return null;
            if (value is string) return (string)value;
            if (value is long) return ((long)value).ToString(CultureInfo.InvariantCulture);
            if (value is double) return ((double)value).ToString(CultureInfo.InvariantCulture);
            if (value is byte[]) return Encoding.UTF8.GetString((byte[])value);
            return value.ToString();
        }

        public string Text(string column) { return Str(column) ?? ""; }

        /// <summary>
        /// Text comes back as its UTF-8 bytes, the inverse of what Str does for blobs; an integer
        /// or real throws.
        /// </summary>
        public byte[] Blob(string column)
        {
            object value = this[column];
            if (value == null) return null;
            if (value is byte[]) return (byte[])value;
            if (value is string) return Encoding.UTF8.GetBytes((string)value);
            throw new InvalidCastException("Column '" + column + "' is not a blob.");
        }
    }

    /// <summary>
    /// A SQLite database opened on the machine, or over the network through the shop's LAN host
    /// (<see cref="Connect"/>). The rest of the program uses the same calls either way.
    /// </summary>
    public sealed class Db : IDisposable
    {
        /// <summary>
        /// The native connection handle. It stays zero for a remote Db and is set back to zero on
        /// Dispose, which Prepare checks.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Nesting depth of InTransaction on this instance. All callers of the same Db share it, so
        /// it is not kept per thread.
        /// </summary>
        private int transactionDepth;
        /// <summary>
        /// Non-null only for a Db made by Connect; every public call tests it first and forwards
        /// instead of touching handle.
        /// </summary>
        private readonly RemoteLink remote;

        public string Path { get; }

        private Db(string path, IntPtr handle)
        {
            Path = path;
            this.handle = handle;
        }

        private Db(RemoteLink link)
        {
            remote = link;
            // For a remote database, Path is only a label built from the host and port.
            Path = "lan://" + link.Host + ":" + link.Port;
        }

        /// <summary>True when this database is on the shop's computer, reached over the LAN.</summary>
        public bool IsRemote { get { return remote != null; } }

        /// <summary>A database on the shop's computer, through its LAN host.</summary>
        public static Db Connect(RemoteLink link) { return new Db(link); }

        /// <summary>Opens the database for reading only.</summary>
        public static Db OpenReadOnly(string path)
        {
            // sqlite3_initialize may be called repeatedly; after the first success, later calls
            // return SQLITE_OK at once.
            int result = SqliteNative.sqlite3_initialize();
            if (result != SqliteNative.SQLITE_OK) throw new SqliteException("Could not initialise SQLite.", result);
            IntPtr db;
            result = SqliteNative.sqlite3_open_v2(Utf8(path), out db,
                SqliteNative.SQLITE_OPEN_READONLY | SqliteNative.SQLITE_OPEN_FULLMUTEX, IntPtr.Zero);
            if (result != SqliteNative.SQLITE_OK)
            {
                // sqlite3_open_v2 can return a handle even when it fails, so the handle is closed
                // here to keep the failed open from holding it.
                if (db != IntPtr.Zero) SqliteNative.sqlite3_close_v2(db);
                throw new SqliteException("Could not open '" + path + "'.", result);
            }
            return new Db(path, db);
        }

        public static Db Open(string path)
        {
            int result = SqliteNative.sqlite3_initialize();
            if (result != SqliteNative.SQLITE_OK) throw new SqliteException("Could not initialise SQLite.", result);

            // FULLMUTEX opens the connection in serialized mode, so SQLite locks around each call
            // on this handle. CREATE makes a new empty database when no file exists at path.
            int flags = SqliteNative.SQLITE_OPEN_READWRITE | SqliteNative.SQLITE_OPEN_CREATE | SqliteNative.SQLITE_OPEN_FULLMUTEX;
            IntPtr db;
            result = SqliteNative.sqlite3_open_v2(Utf8(path), out db, flags, IntPtr.Zero);
            if (result != SqliteNative.SQLITE_OK)
            {
                // The message is read before closing, because sqlite3_errmsg reads it from the
                // handle.
                string message = db != IntPtr.Zero ? PtrToString(SqliteNative.sqlite3_errmsg(db)) : "cannot open database";
                if (db != IntPtr.Zero) SqliteNative.sqlite3_close_v2(db);
                throw new SqliteException("Could not open database '" + path + "': " + message, result);
            }

            Db connection = new Db(path, db);
            // Waits up to 10,000 ms for another connection's lock to clear before a statement
            // fails with SQLITE_BUSY.
            SqliteNative.sqlite3_busy_timeout(db, 10000);
            // foreign_keys is a per-connection setting and has to be set on every open. WAL is
            // stored in the database file and lets readers continue while one writer works.
            connection.ExecuteScript("PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;");
            return connection;
        }

        public void Dispose()
        {
            // A remote Db has a zero handle, so only the link is disposed for it.
            if (remote != null) remote.Dispose();
            if (handle != IntPtr.Zero)
            {
                SqliteNative.sqlite3_close_v2(handle);
                handle = IntPtr.Zero;
            }
        }

        public bool IsInTransaction { get { return transactionDepth > 0; } }

        // ---------------------------------------------------------------- execution

        /// <summary>Runs a single statement and returns the number of rows it changed.</summary>
        public int Execute(string sql, params object[] args)
        {
            if (remote != null)
            {
                using (BinaryReader reader = remote.Call(LanWire.Execute, sql, args)) return reader.ReadInt32();
            }
            using (Statement stmt = Prepare(sql, args))
            {
                while (stmt.Step()) { }
            }
            // sqlite3_changes reports the rows changed by the most recent INSERT, UPDATE or DELETE
            // completed on this connection.
            return SqliteNative.sqlite3_changes(handle);
        }

        /// <summary>Runs an INSERT and returns the rowid of the new row.</summary>
        public long Insert(string sql, params object[] args)
        {
            if (remote != null)
            {
                using (BinaryReader reader = remote.Call(LanWire.Insert, sql, args)) return reader.ReadInt64();
            }
            // The rowid is read from the same connection right after the insert and is the last
            // one inserted on it.
            Execute(sql, args);
            return SqliteNative.sqlite3_last_insert_rowid(handle);
        }

        public List<Row> Query(string sql, params object[] args)
        {
            List<Row> rows = new List<Row>();
            if (remote != null)
            {
                using (BinaryReader reader = remote.Call(LanWire.Query, sql, args))
                {
                    // The reply is a row count followed by that many rows in LanWire's row format.
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++) rows.Add(LanWire.ReadRow(reader));
                }
                return rows;
            }
            using (Statement stmt = Prepare(sql, args))
            {
                while (stmt.Step()) rows.Add(stmt.ReadRow());
            }
            return rows;
        }

        public Row QueryOne(string sql, params object[] args)
        {
            if (remote != null)
            {
                using (BinaryReader reader = remote.Call(LanWire.QueryOne, sql, args))
                    return reader.ReadBoolean() ? LanWire.ReadRow(reader) : null;
            }
            using (Statement stmt = Prepare(sql, args))
            {
                // Only the first row is stepped; any further rows are dropped when the statement
                // is finalised.
                return stmt.Step() ? stmt.ReadRow() : null;
            }
        }

        /// <summary>The first column of the first row, or 0 when the query returns nothing.</summary>
        public long ScalarLong(string sql, params object[] args)
        {
            if (remote != null)
            {
                using (BinaryReader reader = remote.Call(LanWire.ScalarLong, sql, args)) return reader.ReadInt64();
            }
            using (Statement stmt = Prepare(sql, args))
            {
                if (!stmt.Step()) return 0;
                object value = stmt.ReadValue(0);
                // Integers are returned as they are and reals are truncated toward zero. Text,
                // blob or NULL all give 0, just as an empty result does.
                return value is long ? (long)value : value is double ? (long)(double)value : 0;
            }
        }

        /// <summary>The first column of the first row as text, or null when there is no row.</summary>
        public string ScalarString(string sql, params object[] args)
        {
            if (remote != null)
            {
                using (BinaryReader reader = remote.Call(LanWire.ScalarString, sql, args))
                    return reader.ReadBoolean() ? LanWire.ReadText(reader) : null;
            }
            using (Statement stmt = Prepare(sql, args))
            {
                if (!stmt.Step()) return null;
                object value = stmt.ReadValue(0);
                // Numbers become invariant-culture text, so the real 2.5 gives "2.5" whatever the
                // machine's locale.
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Runs several statements. No parameters.</summary>
        public void ExecuteScript(string sql)
        {
            if (remote != null)
            {
                // The reply carries no payload, so it is disposed at once.
                using (remote.Call(LanWire.Script, sql, null)) { }
                return;
            }
            IntPtr error;
            // sqlite3_exec runs every statement in the string in order and stops at the first
            // error. Statements before that error have already taken effect unless an enclosing
            // transaction rolls back.
            if (SqliteNative.sqlite3_exec(handle, Utf8(sql), IntPtr.Zero, IntPtr.Zero, out error) != SqliteNative.SQLITE_OK)
            {
                string message = PtrToString(error);
                // The error text is copied into a managed string before sqlite3_free releases
                // SQLite's buffer.
                SqliteNative.sqlite3_free(error);
                throw new SqliteException(message, SqliteNative.sqlite3_extended_errcode(handle));
            }
        }

        // ---------------------------------------------------------------- transactions

        /// <summary>Runs <paramref name="body"/> as one transaction. Nested calls reuse the outer one.</summary>
        public void InTransaction(Action body)
        {
            // The action is wrapped as a function returning 0, so both overloads share one depth
            // counter and one commit and rollback path.
            InTransaction<int>(delegate { body(); return 0; });
        }

        public T InTransaction<T>(Func<T> body)
        {
            // A nested call issues no new BEGIN; its work belongs to the outer transaction and
            // commits or rolls back with it. If the outer body catches an inner exception and
            // carries on, the inner writes are still committed.
            if (transactionDepth > 0)
            {
                transactionDepth++;
                try { return body(); }
                finally { transactionDepth--; }
            }

            // IMMEDIATE takes the write lock at the start, so a conflict shows up here as a busy
            // wait or an error rather than midway through body. Depth is set only after BEGIN
            // succeeds, so a failed BEGIN leaves it at 0.
            ExecuteScript("BEGIN IMMEDIATE");
            transactionDepth = 1;
            try
            {
                T result = body();
                ExecuteScript("COMMIT");
                return result;
            }
            catch
            {
                // A failed ROLLBACK is swallowed, so the caller gets the exception from body and
                // not the rollback's.
                try { ExecuteScript("ROLLBACK"); }
                catch (SqliteException) { }
                throw;
            }
            finally
            {
                // Reset to 0 on every outcome, so the Db can start a fresh transaction after a
                // failure.
                transactionDepth = 0;
            }
        }

        // ---------------------------------------------------------------- statements

        private Statement Prepare(string sql, object[] args)
        {
            if (handle == IntPtr.Zero) throw new ObjectDisposedException("Db");
            byte[] text = Utf8(sql);
            IntPtr stmt;
            // Only the first statement in sql is compiled, and anything after it is ignored. The
            // length passed includes the trailing zero byte from Utf8.
            if (SqliteNative.sqlite3_prepare_v2(handle, text, text.Length, out stmt, IntPtr.Zero) != SqliteNative.SQLITE_OK)
                throw Error("SQL error in: " + sql.Trim());
            Statement statement = new Statement(this, stmt);
            // If binding throws, the prepared statement is finalised here, because the caller
            // never receives it to dispose.
            try { statement.Bind(args ?? new object[0], sql); }
            catch { statement.Dispose(); throw; }
            return statement;
        }

        private SqliteException Error(string context)
        {
            return new SqliteException(PtrToString(SqliteNative.sqlite3_errmsg(handle)) + " (" + context + ")",
                SqliteNative.sqlite3_extended_errcode(handle));
        }

        internal static byte[] Utf8(string text)
        {
            // GetByteCount + 1 leaves room for the terminator; for example "é" is 2 UTF-8 bytes,
            // so the array has 3.
            byte[] bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
            Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes; // trailing zero terminates the C string
        }

        internal static string PtrToString(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            // Counts the bytes up to the first zero, then decodes exactly that many as UTF-8.
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            return PtrToString(pointer, length);
        }

        internal static string PtrToString(IntPtr pointer, int length)
        {
            // A zero length returns "" without copying. A NULL pointer also returns "" here,
            // unlike the one-argument overload, which returns null.
            if (pointer == IntPtr.Zero || length == 0) return "";
            byte[] buffer = new byte[length];
            Marshal.Copy(pointer, buffer, 0, length);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>One prepared statement. Reads column names once, from the first row.</summary>
        private sealed class Statement : IDisposable
        {
            private readonly Db db;
            private IntPtr stmt;
            /// <summary>
            /// Filled by the first ReadRow and reused for every later row of the same statement.
            /// </summary>
            private string[] columns;

            public Statement(Db db, IntPtr stmt)
            {
                this.db = db;
                this.stmt = stmt;
            }

            public void Bind(object[] args, string sql)
            {
                int expected = SqliteNative.sqlite3_bind_parameter_count(stmt);
                // A count mismatch fails before any value is bound, for example "WHERE id = ?"
                // given two arguments. SQLite numbers parameters from 1, hence i + 1.
                if (expected != args.Length)
                    throw new ArgumentException("SQL expects " + expected + " parameter(s) but " + args.Length + " were given: " + sql.Trim());
                for (int i = 0; i < args.Length; i++) Check(BindOne(i + 1, args[i]));
            }

            private int BindOne(int index, object value)
            {
                if (value == null) return SqliteNative.sqlite3_bind_null(stmt, index);
                if (value is string)
                {
                    byte[] text = Db.Utf8((string)value);
                    // The length excludes the terminating zero. TRANSIENT makes SQLite copy the
                    // bytes, so the managed array may move or be collected after the call.
                    return SqliteNative.sqlite3_bind_text(stmt, index, text, text.Length - 1, SqliteNative.TRANSIENT);
                }
                if (value is byte[])
                {
                    byte[] blob = (byte[])value;
                    // An empty array is passed as a one-byte buffer with length 0, which SQLite
                    // stores as a zero-length blob.
                    return blob.Length == 0
                        ? SqliteNative.sqlite3_bind_blob(stmt, index, new byte[1], 0, SqliteNative.TRANSIENT)
                        : SqliteNative.sqlite3_bind_blob(stmt, index, blob, blob.Length, SqliteNative.TRANSIENT);
                }
                // Booleans and all integer types become 64-bit integers, and float, double and
                // decimal become REAL, so a decimal keeps only double precision.
                if (value is bool) return SqliteNative.sqlite3_bind_int64(stmt, index, (bool)value ? 1 : 0);
                if (value is int) return SqliteNative.sqlite3_bind_int64(stmt, index, (int)value);
                if (value is long) return SqliteNative.sqlite3_bind_int64(stmt, index, (long)value);
                if (value is short) return SqliteNative.sqlite3_bind_int64(stmt, index, (short)value);
                if (value is byte) return SqliteNative.sqlite3_bind_int64(stmt, index, (byte)value);
                if (value is double) return SqliteNative.sqlite3_bind_double(stmt, index, (double)value);
                if (value is float) return SqliteNative.sqlite3_bind_double(stmt, index, (float)value);
                if (value is decimal) return SqliteNative.sqlite3_bind_double(stmt, index, (double)(decimal)value);
                throw new ArgumentException("Cannot bind a value of type " + value.GetType().Name + " to SQL.");
            }

            public bool Step()
            {
                int result = SqliteNative.sqlite3_step(stmt);
                if (result == SqliteNative.SQLITE_ROW) return true;
                if (result == SqliteNative.SQLITE_DONE) return false;
                throw db.Error("while running statement");
            }

            public Row ReadRow()
            {
                if (columns == null)
                {
                    int count = SqliteNative.sqlite3_column_count(stmt);
                    columns = new string[count];
                    for (int i = 0; i < count; i++) columns[i] = PtrToString(SqliteNative.sqlite3_column_name(stmt, i));
                }
                // The key is case-insensitive. If two result columns share a name, such as two
                // "name" columns from a join, the later one overwrites the earlier one.
                Dictionary<string, object> values = new Dictionary<string, object>(columns.Length, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < columns.Length; i++) values[columns[i]] = ReadValue(i);
                return new Row(values);
            }

            public object ReadValue(int column)
            {
                switch (SqliteNative.sqlite3_column_type(stmt, column))
                {
                    case SqliteNative.SQLITE_INTEGER:
                        return SqliteNative.sqlite3_column_int64(stmt, column);
                    case SqliteNative.SQLITE_FLOAT:
                        return SqliteNative.sqlite3_column_double(stmt, column);
                    case SqliteNative.SQLITE_TEXT:
                        // C# evaluates arguments left to right, so sqlite3_column_text runs before
                        // sqlite3_column_bytes, which is the order in which the byte count matches
                        // the text returned.
                        return Db.PtrToString(SqliteNative.sqlite3_column_text(stmt, column), SqliteNative.sqlite3_column_bytes(stmt, column));
                    case SqliteNative.SQLITE_BLOB:
                        IntPtr blob = SqliteNative.sqlite3_column_blob(stmt, column);
                        int length = SqliteNative.sqlite3_column_bytes(stmt, column);
                        byte[] buffer = new byte[length];
                        // A zero-length blob can come back as a null pointer, so the copy is
                        // skipped and an empty array is returned.
                        if (length > 0) Marshal.Copy(blob, buffer, 0, length);
                        return buffer;
                    // SQLITE_NULL lands here and reads as null.
                    default:
                        return null;
                }
            }

            private void Check(int rc)
            {
                if (rc != SqliteNative.SQLITE_OK) throw db.Error("while binding parameters");
            }

            public void Dispose()
            {
                // Finalises once and zeroes the pointer, so a second Dispose does nothing.
                if (stmt != IntPtr.Zero)
                {
                    SqliteNative.sqlite3_finalize(stmt);
                    stmt = IntPtr.Zero;
                }
            }
        }
    }
}
