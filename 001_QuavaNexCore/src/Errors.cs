using System;

namespace QuavaNex.Core
{
    // Why a request failed, in terms the callers act on. The message handed
    // up carries the reason as written for a shopkeeper.
    public enum ErrorKind
    {
        // Bad input or a broken rule.
        Invalid,
        // The thing that was asked for does not exist (any more).
        NotFound,
        // The request conflicts with current state (a name already taken,
        // a bill that is already fully paid).
        Conflict,
        // Nobody is signed in where one is required.
        Unauthorized,
        // Signed in, but not allowed this action.
        Forbidden,
        // A screen cannot be built at all; the UI hands it to its error page.
        Fatal,
        // The names the UI uses for two of the kinds above.
        Validation = Invalid,
        Locked = Unauthorized,
    }

    public interface IClock
    {
        DateTime Now { get; }
    }
}
