using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// Celestial math for the star field: equatorial coordinates are turned into a direction above the
    /// horizon, given the player's latitude and the current local sidereal time.
    ///
    /// Formula (degrees):
    ///     h = lst - ra        lat = latitude
    ///     sin(alt) = sin(dec)*sin(lat) + cos(dec)*cos(lat)*cos(h)
    ///     az  = atan2( cos(dec)*sin(h), sin(dec)*cos(lat) - cos(dec)*sin(lat)*cos(h) )
    /// converted to a world direction (x = East, y = Up, z = North):
    ///     dir = ( -cos(dec)*sin(h),
    ///              sin(dec)*sin(lat) + cos(dec)*cos(lat)*cos(h),
    ///              sin(dec)*cos(lat) - cos(dec)*sin(lat)*cos(h) )
    /// </summary>
    public static class Astronomy
    {
        public const float Deg2Rad = Mathf.Deg2Rad;

        /// <summary>World-space direction (x = East, y = Up, z = North) of a star at equatorial coordinates.</summary>
        public static Vector3 ToHorizon(float raDeg, float decDeg, float latitudeDeg, float lstDeg)
        {
            float h = (lstDeg - raDeg) * Deg2Rad;       // same order as the formula above: lst - ra
            float dec = decDeg * Deg2Rad, lat = latitudeDeg * Deg2Rad;
            float sd = Mathf.Sin(dec), cd = Mathf.Cos(dec);
            float sl = Mathf.Sin(lat), cl = Mathf.Cos(lat);
            float ch = Mathf.Cos(h), s_h = Mathf.Sin(h);

            float x = -cd * s_h;                        // East
            float y = sd * sl + cd * cl * ch;           // Up
            float z = sd * cl - cd * sl * ch;           // North
            return new Vector3(x, y, z);
        }

        /// <summary>Direction of the celestial north pole above the horizon.</summary>
        public static Vector3 PoleDirection(float latitudeDeg)
        {
            float lat = latitudeDeg * Deg2Rad;
            return new Vector3(0f, Mathf.Sin(lat), Mathf.Cos(lat));
        }

        /// <summary>Compass heading of a world direction in degrees, north = 0, east = 90 (Valheim +Z is north, +X is east).</summary>
        public static float HeadingDeg(Vector3 dir)
        {
            float d = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (d < 0f) d += 360f;
            return d;
        }

        /// <summary>Altitude of a direction above the horizon in degrees (-90 straight down, 90 straight up).</summary>
        public static float AltitudeDeg(Vector3 dir)
        {
            return Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>Sun's right ascension in degrees for a day of year (0-365), taking the vernal equinox at day 80.</summary>
        public static float SunRightAscensionDeg(float dayOfYear)
        {
            float meanAnomaly = (dayOfYear - 80f) / 365.25f * 360f * Deg2Rad;
            float obliquity = 23.44f * Deg2Rad;
            float ra = Mathf.Atan2(Mathf.Cos(obliquity) * Mathf.Sin(meanAnomaly), Mathf.Cos(meanAnomaly)) * Mathf.Rad2Deg;
            if (ra < 0f) ra += 360f;
            return ra;
        }

        /// <summary>
        /// Blackbody star colour from the B-V colour index (an approximation; -0.4 = blue-white, 2.0 = deep red).
        /// </summary>
        public static Color BVToColor(float bv)
        {
            bv = Mathf.Clamp(bv, -0.4f, 2.0f);
            float r, g, b;
            if (bv < 0f)        { r = 0.62f + 0.35f * (bv + 0.4f) / 0.4f; g = 0.72f + 0.2f * (bv + 0.4f) / 0.4f; b = 1f; }
            else if (bv < 0.4f) { r = 0.97f + 0.03f * bv / 0.4f;          g = 0.92f + 0.06f * bv / 0.4f;          b = 1f; }
            else if (bv < 0.8f) { r = 1f;                                 g = 0.98f - 0.08f * (bv - 0.4f) / 0.4f;  b = 1f - 0.25f * (bv - 0.4f) / 0.4f; }
            else if (bv < 1.4f) { r = 1f;                                 g = 0.9f - 0.22f * (bv - 0.8f) / 0.6f;   b = 0.75f - 0.35f * (bv - 0.8f) / 0.6f; }
            else                { r = 1f;                                 g = 0.68f - 0.18f * (bv - 1.4f) / 0.6f;  b = 0.4f - 0.2f * (bv - 1.4f) / 0.6f; }
            return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
        }

        /// <summary>
        /// Relative brightness of a star of the given visual magnitude (each magnitude is ~2.512x fainter).
        /// </summary>
        public static float MagnitudeToFlux(float mag)
        {
            return Mathf.Pow(10f, -0.4f * mag);
        }

        /// <summary>
        /// Atmospheric extinction factor for a star at the given altitude: 0 at or below the horizon, fading with the air mass as the star sinks.
        /// </summary>
        public static float Extinction(float altDeg)
        {
            if (altDeg <= 0f) return 0f;
            float zenithDeg = 90f - altDeg;
            float cosZ = Mathf.Max(Mathf.Cos(zenithDeg * Deg2Rad), 0.03f);
            // Kasten–Young air-mass formula, converted to a fraction using V-band extinction k ~ 0.25 mag/airmass.
            float airMass = 1f / (cosZ + 0.025f * Mathf.Exp(-11f * cosZ));
            float magnitudes = 0.25f * (airMass - 1f);
            return Mathf.Pow(10f, -0.4f * magnitudes);
        }
    }
}
