/*
 * Defines the byte format that a client Db and the host exchange: one op code for each forwarding
 * Db call, the reply status codes, and how values, text and rows are written with BinaryWriter and
 * read back with BinaryReader. Every value starts with a one-byte tag, and integers and reals are
 * widened to 8 bytes. Text and blobs carry an Int32 length that the reader checks against MaxFrame
 * before allocating. ReadFully and NormaliseCode are small helpers for reading a stream and for
 * cleaning the shop code a user types.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuavaNex.Core
{
    /// <summary>
    /// The shop's own computer runs the database; every other computer in the shop reaches it over
    /// the LAN. This is the wire format of values and rows between them.
    /// </summary>
    internal static class LanWire
    {
        public const int Protocol = 1;
        /// <summary>
        /// The upper bound, 64 MiB, on any length read from the wire; a larger or negative length
        /// is rejected before a buffer is made.
        /// </summary>
        public const int MaxFrame = 64 * 1024 * 1024;

        public const byte Hello = 0;
        public const byte Execute = 1;
        public const byte Insert = 2;
        public const byte Query = 3;
        public const byte QueryOne = 4;
        public const byte ScalarLong = 5;
        public const byte ScalarString = 6;
        public const byte Script = 7;

        public const byte Ok = 0;
        public const byte SqlError = 1;
        public const byte Refused = 2;

        public static readonly byte[] Magic = { (byte)'S', (byte)'D', (byte)'L', (byte)'1' };

        public static void WriteValue(BinaryWriter writer, object value)
        {
            if (value == null) { writer.Write((byte)0); return; }
            // Tag 1 covers bool, int, long, short and byte, all sent as an 8-byte long, so the
            // reader always gets a long back: true arrives as 1L.
            if (value is bool) { writer.Write((byte)1); writer.Write((long)((bool)value ? 1 : 0)); return; }
            if (value is int) { writer.Write((byte)1); writer.Write((long)(int)value); return; }
            if (value is long) { writer.Write((byte)1); writer.Write((long)value); return; }
            if (value is short) { writer.Write((byte)1); writer.Write((long)(short)value); return; }
            if (value is byte) { writer.Write((byte)1); writer.Write((long)(byte)value); return; }
            // Tag 2 sends float and decimal as double, the same way Db binds them locally, so
            // remote and local calls store the same REAL.
            if (value is double) { writer.Write((byte)2); writer.Write((double)value); return; }
            if (value is float) { writer.Write((byte)2); writer.Write((double)(float)value); return; }
            if (value is decimal) { writer.Write((byte)2); writer.Write((double)(decimal)value); return; }
            if (value is string) { writer.Write((byte)3); WriteText(writer, (string)value); return; }
            // A blob is sent as tag 4, an Int32 length, then the bytes. An empty array sends
            // length 0 and reads back as an empty array, not null.
            if (value is byte[]) { byte[] blob = (byte[])value; writer.Write((byte)4); writer.Write(blob.Length); writer.Write(blob); return; }
            throw new ArgumentException("Cannot send a value of type " + value.GetType().Name + ".");
        }

        public static object ReadValue(BinaryReader reader)
        {
            switch (reader.ReadByte())
            {
                case 0: return null;
                case 1: return reader.ReadInt64();
                case 2: return reader.ReadDouble();
                case 3: return ReadText(reader);
                case 4: return reader.ReadBytes(ReadLength(reader));
                // A tag not written by WriteValue throws InvalidDataException.
                default: throw new InvalidDataException("Unknown value type.");
            }
        }

        public static void WriteText(BinaryWriter writer, string text)
        {
            // Null text is written as length 0 and so reads back as "", not null; WriteValue sends
            // null values with tag 0 before they reach here.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text ?? "");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        public static string ReadText(BinaryReader reader)
        {
            return System.Text.Encoding.UTF8.GetString(reader.ReadBytes(ReadLength(reader)));
        }

        private static int ReadLength(BinaryReader reader)
        {
            // BinaryReader reads the Int32 little-endian, matching how BinaryWriter wrote it.
            int length = reader.ReadInt32();
            if (length < 0 || length > MaxFrame) throw new InvalidDataException("Length out of range.");
            return length;
        }

        public static void WriteRow(BinaryWriter writer, Row row)
        {
            // A row is its column count followed by name and value pairs, in the dictionary's
            // enumeration order.
            writer.Write(row.Values.Count);
            foreach (KeyValuePair<string, object> entry in row.Values)
            {
                WriteText(writer, entry.Key);
                WriteValue(writer, entry.Value);
            }
        }

        public static Row ReadRow(BinaryReader reader)
        {
            // The column count goes through ReadLength, so it is capped at MaxFrame like any other
            // length.
            int count = ReadLength(reader);
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++)
            {
                string column = ReadText(reader);
                values[column] = ReadValue(reader);
            }
            return new Row(values);
        }

        public static void ReadFully(Stream stream, byte[] buffer, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                // Stream.Read returns 0 only when the other side has closed, so a short frame ends
                // in EndOfStreamException instead of looping forever.
                if (read <= 0) throw new EndOfStreamException();
                done += read;
            }
        }

        /// <summary>What somebody typed as the shop's code, upper-cased with only letters and digits kept.</summary>
        public static string NormaliseCode(string code)
        {
            System.Text.StringBuilder clean = new System.Text.StringBuilder();
            string upper = (code ?? "").ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not just A–Z and 0–9;
                // for example " sd-4k 9 " becomes "SD4K9".
                if (char.IsLetterOrDigit(c)) clean.Append(c);
            }
            return clean.ToString();
        }
    }
}
