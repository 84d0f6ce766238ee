/*
 * Stateless sky math shared by the navigation code. ToHorizon turns a star's equatorial
 * coordinates into a unit direction in an east-up-north frame, and HeadingDeg and AltitudeDeg read
 * a bearing and an elevation back out of such a vector. The colour, flux and extinction helpers
 * turn catalogue values into a tint and a brightness multiplier, and the methods can be called in
 * any order.
 */
using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// Shared, pure astronomy helpers. No Unity scene or object access, so anything that can build a
    /// camera-aligned sky can share the same math.
    /// </summary>
    public static class Astronomy
    {
        public const float Deg2Rad = Mathf.Deg2Rad;

        /// <summary>Converts right ascension / declination to a unit vector in the local
        /// horizon frame (x = east, y = up, z = north). lstDeg is the local sidereal time in degrees.</summary>
        public static Vector3 ToHorizon(float raDeg, float decDeg, float latitudeDeg, float lstDeg)
        {
            // Hour angle is how far sidereal time has moved past the star's right ascension, so a
            // star with raDeg equal to lstDeg sits on the meridian with ha 0.
            float ha = (lstDeg - raDeg) * Deg2Rad;
            float dec = decDeg * Deg2Rad;
            float lat = latitudeDeg * Deg2Rad;
            float sinD = Mathf.Sin(dec), cosD = Mathf.Cos(dec);
            float sinL = Mathf.Sin(lat), cosL = Mathf.Cos(lat);
            float cosH = Mathf.Cos(ha), sinH = Mathf.Sin(ha);
            // Together the three components have length one. Example: decDeg equal to latitudeDeg
            // and ha 0 gives alt = sin²L + cos²L = 1 and azX = azZ = 0, which is the zenith.
            float alt = sinD * sinL + cosD * cosL * cosH;
            float azX = -cosD * sinH;
            float azZ = sinD * cosL - cosD * sinL * cosH;
            return new Vector3(azX, alt, azZ); // azX east, azZ north
        }

        /// <summary>Direction of the celestial north pole at the given latitude.</summary>
        public static Vector3 PoleDirection(float latitudeDeg)
        {
            float p = latitudeDeg * Deg2Rad;
            return new Vector3(0f, Mathf.Sin(p), Mathf.Cos(p));
        }

        /// <summary>Compass heading (0-360, 0=north, 90=east) of a horizon-frame direction vector.</summary>
        public static float HeadingDeg(Vector3 dir)
        {
            // Atan2(x, z) measures clockwise from north: (1,0,0) gives 90, (0,0,-1) gives 180, and
            // (-1,0,0) gives -90, which the next line wraps to 270.
            float a = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            if (a < 0f) a += 360f;
            return a;
        }

        /// <summary>Altitude (-90 to 90, positive above the horizon) of a horizon-frame direction vector.</summary>
        public static float AltitudeDeg(Vector3 dir) => Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;

        /// <summary>Right ascension of the sun at a given day of the year (0-365). The vernal
        /// equinox sits near day 80.</summary>
        public static float SunRightAscensionDeg(float dayOfYear)
        {
            // Longitude grows evenly through the year from zero at day 80, so day 80 gives ra 0
            // and about day 171 gives ra 90.
            float lon = (dayOfYear - 80f) / 365.25f * 360f * Deg2Rad;
            float ra = Mathf.Atan2(Mathf.Cos(0.40910518f) * Mathf.Sin(lon), Mathf.Cos(lon)) * Mathf.Rad2Deg;
            if (ra < 0f) ra += 360f;
            return ra;
        }

        /// <summary>B-V colour index to an approximate blackbody colour.</summary>
        public static Color BVToColor(float bv)
        {
            // Five linear bands, each starting at the colour the previous band ends with, so the
            // colour never jumps. Example: bv 0.6 is halfway through the third band and gives (1,
            // 0.94, 0.875).
            bv = Mathf.Clamp(bv, -0.4f, 2f);
            float r, g, b;
            if (bv < 0f) { r = 0.62f + 0.35f * (bv + 0.4f) / 0.4f; g = 0.72f + 0.20f * (bv + 0.4f) / 0.4f; b = 1.0f; }
            else if (bv < 0.4f) { r = 0.97f + 0.03f * (bv / 0.4f); g = 0.92f + 0.06f * (bv / 0.4f); b = 1.0f; }
            else if (bv < 0.8f) { r = 1.0f; g = 0.98f - 0.08f * ((bv - 0.4f) / 0.4f); b = 1.0f - 0.25f * ((bv - 0.4f) / 0.4f); }
            else if (bv < 1.4f) { r = 1.0f; g = 0.90f - 0.22f * ((bv - 0.8f) / 0.6f); b = 0.75f - 0.35f * ((bv - 0.8f) / 0.6f); }
            else { r = 1.0f; g = 0.68f - 0.18f * ((bv - 1.4f) / 0.6f); b = 0.40f - 0.20f * ((bv - 1.4f) / 0.6f); }
            return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
        }

        /// <summary>Relative flux from a visual magnitude (1.0 for magnitude 0, ~0.398 for +1 and so on).</summary>
        public static float MagnitudeToFlux(float mag) => Mathf.Pow(10f, -0.4f * mag);

        /// <summary>Simple Kasten-Young airmass extinction, expressed as a relative flux multiplier
        /// (0 at or below the horizon, close to 1 near the zenith).</summary>
        public static float Extinction(float altDeg)
        {
            if (altDeg <= 0f) return 0f;
            // The 0.03 floor keeps airmass finite below about 1.7 degrees of altitude. Example:
            // altitude 30 gives cosZen 0.5, airmass about 2, 0.25 extra magnitudes and a
            // multiplier near 0.79; at the floor the multiplier is about 0.01.
            float cosZen = Mathf.Max(Mathf.Cos((90f - altDeg) * Deg2Rad), 0.03f);
            float airmass = 1f / (cosZen + 0.025f * Mathf.Exp(-11f * cosZen));
            float magExtra = 0.25f * (airmass - 1f); // gentle so stars stay readable near the horizon
            return Mathf.Pow(10f, -0.4f * magExtra);
        }
    }
}
