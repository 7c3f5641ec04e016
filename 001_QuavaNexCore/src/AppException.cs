/*
 * Defines the one exception every check and parser here throws. It carries a sentence for the
 * pharmacist, the form field it belongs to and an ErrorKind. Check.Fail and FlatJson fill in the
 * field, and the two factories build whole-page misses and clashes.
 */
using System;

namespace QuavaNex.Core
{
    /// <summary>
    /// One place for every error the pharmacist can see. Every screen shows
    /// these sentences exactly as written, so they are complete and spoken:
    /// never a code, never a table name, never "update failed". Kind lets the
    /// bridge turn them into the right tone (field error, toast, page error)
    /// without the screens parsing the message.
    /// </summary>
    public class AppException : Exception
    {
        public AppException(string message, string field = null, ErrorKind kind = ErrorKind.Invalid) : base(message)
        {
            Field = field;
            Kind = kind;
        }

        /// <summary>The form field the fix belongs to, or null for whole-page errors.</summary>
        public string Field { get; }
        public ErrorKind Kind { get; }

        /// <summary>
        /// Field is left null, so the message belongs to the whole page rather than one input.
        /// </summary>
        public static AppException NotFound(string message)
        {
            return new AppException(message, kind: ErrorKind.NotFound);
        }

        public static AppException Conflict(string message, string field = null)
        {
            return new AppException(message, field, ErrorKind.Conflict);
        }
    }
}
