/*
 * Stand-in for the Windows location service: the position is read from the environment variable
 * QUAVANEX_LOCATION as "lat,lon" or "lat,lon,metres". Unset means the location service is off.
 */
using System;
using System.Globalization;

namespace HostDesktop
{
    /// <summary>The computer's position.</summary>
    public static class LocationService
    {
        /// <summary>Reads the position; false with the reason when it cannot be had.</summary>
        public static bool TryRead(out double latitude, out double longitude, out double? accuracyMetres, out string error)
        {
            latitude = longitude = 0;
            accuracyMetres = null;
            var text = Environment.GetEnvironmentVariable("QUAVANEX_LOCATION");
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "The location service is turned off on this computer.";
                return false;
            }
            var parts = text.Split(',');
            const NumberStyles number = NumberStyles.Float;
            if (parts.Length < 2 || parts.Length > 3
                || !double.TryParse(parts[0].Trim(), number, CultureInfo.InvariantCulture, out latitude)
                || !double.TryParse(parts[1].Trim(), number, CultureInfo.InvariantCulture, out longitude)
                || Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
            {
                latitude = longitude = 0;
                error = "The location service gave no usable position.";
                return false;
            }
            if (parts.Length == 3)
            {
                if (!double.TryParse(parts[2].Trim(), number, CultureInfo.InvariantCulture, out var metres) || metres < 0)
                {
                    latitude = longitude = 0;
                    error = "The location service gave no usable position.";
                    return false;
                }
                accuracyMetres = metres;
            }
            error = null;
            return true;
        }
    }
}
