/*
 * Asks the desktop's location service (HostDesktop.LocationService here) where this computer is.
 * The answer comes back once, on the main thread at the next frame, as a point or as null with a
 * sentence for the user, so a caller that disables its button while it waits always gets it back.
 */
using System;
using QuavaNex.Core;
using UnityEngine;

namespace QuavaNex.Platform
{
    /// <summary>The computer's location.</summary>
    public static class Geolocation
    {
        /// <summary>Reads the location and calls done exactly once on the main thread: with the
        /// point and null, or with null and the reason.</summary>
        public static void Request(Action<GeoLocation, string> done)
        {
            GeoLocation found = null;
            string error;
            try
            {
                double latitude, longitude;
                double? accuracy;
                if (HostDesktop.LocationService.TryRead(out latitude, out longitude, out accuracy, out error))
                    found = new GeoLocation { Latitude = latitude, Longitude = longitude, AccuracyMeters = accuracy };
            }
            catch (Exception e)
            {
                error = "The location could not be read: " + e.Message;
            }
            if (found == null && string.IsNullOrEmpty(error)) error = "The location could not be read.";
            EngineLoop.Post(() => done(found, found != null ? null : error));
        }
    }
}
