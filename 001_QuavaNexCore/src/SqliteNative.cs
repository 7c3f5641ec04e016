/*
 * Exposes the native SQLite C functions to managed code through P/Invoke, along with the result
 * codes, column type codes and open flags that callers compare against. Strings go in as byte
 * arrays and text or error results come back as raw IntPtr, so callers do their own UTF-8 encoding
 * and decoding. A statement's usual path is initialize, open_v2, prepare_v2, the bind calls, step
 * repeated while it returns ROW (reading columns each time) until DONE, then finalize, and
 * close_v2 at the end.
 */
using System;
using System.Runtime.InteropServices;

namespace QuavaNex.Core
{
    /// <summary>
    /// Direct P/Invoke bindings to the SQLite C API (sqlite3.dll).
    /// Kept as a thin wrapper so Db.cs can own prepared-statement lifecycle.
    /// </summary>
    internal static class SqliteNative
    {
        /// <summary>
        /// The platform loader resolves this bare name, adding the .dll extension on Windows.
        /// </summary>
        const string Lib = "sqlite3";

        /// <summary>
        /// Result codes from open, prepare and step: ROW means a result row is ready to read, DONE
        /// means the statement has run to completion.
        /// </summary>
        public const int SQLITE_OK = 0, SQLITE_ROW = 100, SQLITE_DONE = 101, SQLITE_CONSTRAINT = 19;
        /// <summary>
        /// Storage classes returned by sqlite3_column_type for a column of the current row.
        /// </summary>
        public const int SQLITE_INTEGER = 1, SQLITE_FLOAT = 2, SQLITE_TEXT = 3, SQLITE_BLOB = 4, SQLITE_NULL = 5;
        /// <summary>
        /// Bit flags for open_v2, combined with OR; for example 2 | 4 | 65536 = 65542 opens
        /// read-write, creates the file if it is missing, and serialises access to the connection.
        /// </summary>
        public const int SQLITE_OPEN_READONLY = 1, SQLITE_OPEN_READWRITE = 2, SQLITE_OPEN_CREATE = 4, SQLITE_OPEN_FULLMUTEX = 65536;
        /// <summary>
        /// Passing -1 as a bind destructor makes SQLite copy the bytes during the bind call, so the
        /// managed array may move or be collected as soon as the call returns.
        /// </summary>
        public static readonly IntPtr TRANSIENT = new IntPtr(-1); // SQLITE_TRANSIENT

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_initialize();

        /// <summary>
        /// SQLite reads the filename as a zero-terminated UTF-8 string, so the array must end with
        /// a 0 byte. The handle can be set even when opening fails, and it still needs close_v2.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_close_v2(IntPtr db);

        /// <summary>
        /// The returned UTF-8 text is owned by SQLite and must not be freed; the next call on the
        /// same connection can overwrite it.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_errmsg(IntPtr db);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_errstr(int code);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_extended_errcode(IntPtr db);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_busy_timeout(IntPtr db, int milliseconds);

        /// <summary>
        /// Any error message returned through errmsg is allocated by SQLite and must be released
        /// with sqlite3_free.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, out IntPtr errmsg);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sqlite3_free(IntPtr pointer);

        /// <summary>
        /// A negative byteCount reads up to the zero terminator. Passing IntPtr.Zero for tail
        /// discards the unparsed remainder, so only the first statement in sql is compiled.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int byteCount, out IntPtr stmt, IntPtr tail);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_step(IntPtr stmt);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_finalize(IntPtr stmt);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_parameter_count(IntPtr stmt);

        /// <summary>
        /// Parameter indices for the bind calls start at 1.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_null(IntPtr stmt, int index);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_double(IntPtr stmt, int index, double value);

        /// <summary>
        /// byteCount is a length in bytes, not in characters.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] value, int byteCount, IntPtr destructor);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_bind_blob(IntPtr stmt, int index, byte[] value, int byteCount, IntPtr destructor);

        /// <summary>
        /// Column indices start at 0 and are valid only while the last step returned ROW.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_count(IntPtr stmt);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_name(IntPtr stmt, int column);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_type(IntPtr stmt, int column);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern long sqlite3_column_int64(IntPtr stmt, int column);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern double sqlite3_column_double(IntPtr stmt, int column);

        /// <summary>
        /// The pointer stays valid only until the next step or finalize; read the length with
        /// column_bytes after this call.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_text(IntPtr stmt, int column);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr sqlite3_column_blob(IntPtr stmt, int column);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_bytes(IntPtr stmt, int column);

        /// <summary>
        /// Counts the rows changed by the most recent INSERT, UPDATE or DELETE on this connection.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_changes(IntPtr db);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern long sqlite3_last_insert_rowid(IntPtr db);
    }
}
