using System;
using UnityEngine;

namespace FPVRacer.Flight
{
    /// <summary>
    /// Rate-Datensatz wie in der FC-CLI: Raten, Expo und Super-Rate je Achse sowie
    /// Gaskurve als ganze Hundertstel, Throttle-Limit als CLI-Text (OFF/SCALE/CLIP).
    /// </summary>
    [Serializable]
    public class RateProfile
    {
        public RatesType ratesType;
        public int rollRcRate, pitchRcRate, yawRcRate;
        public int rollExpo, pitchExpo, yawExpo;
        public int rollSrate, pitchSrate, yawSrate;
        public int thrMid, thrExpo;
        public string throttleLimitType;
        public int throttleLimitPercent;

        /// <summary>
        /// ACTUAL rates as the CLI stores them: centre sensitivity rcRate x 10 deg/s, maximum
        /// rate superRate x 10 deg/s, expo / 100. rcRate 7, superRate 67, expo 0 give 670 deg/s
        /// at full stick and 185 deg/s at half stick.
        /// </summary>
        public static float ActualRate(float stick, int rcRate, int expo, int superRate)
        {
            float centre = rcRate * 10f;
            float max = superRate * 10f;
            float e = expo / 100f;
            float stick5 = stick * stick * stick * stick * stick;
            return stick * centre + Mathf.Max(0f, max - centre) * Mathf.Abs(stick) * (stick5 * e + stick * (1f - e));
        }
    }
}
