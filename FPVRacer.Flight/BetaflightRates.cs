using UnityEngine;

namespace FPVRacer.Flight
{
    /// <summary>
    /// Rate-Formeln der FC — getrennt vom FlightController.
    /// </summary>
    public static class BetaflightRates
    {
        /// <summary>
        /// Stick-zu-Rate. stick in -1..1, Rückgabe in °/s (Betaflight RATES_TYPE).
        ///
        /// rcRate ist der Rate-Eintrag aus CLI (0.7/0.9/1.0/1.35/1.65/...), expo 0..1,
        /// superRate 0..1. Expo macht die Mitte weicher, SuperRate die Außenbereiche
        /// steiler: kleine Ausschläge sind langsam, volle Ausschläge schnell.
        /// </summary>
        public static float Calculate(float stick, float rcRate, float expo, float superRate)
        {
            // A dead zone at the centre returns 0 exactly, so tiny stick noise yields no rotation.
            if (Mathf.Abs(stick) < 0.0001f) return 0f;

            float x = Mathf.Abs(stick);
            float sign = Mathf.Sign(stick);

            // Expo: verformt die Mitte, Vollausschlag bleibt 1.
            float expoStick = stick * (1f - expo) + sign * expo * x * x * x;

            // Grundrate: bis rcRate 2 linear ×200, darüber steiler (je Einheit über 2 kommen 14.54 dazu).
            float baseRate = rcRate <= 2f
                ? rcRate * 200f
                : (rcRate + 14.54f * (rcRate - 2f)) * 200f;

            // SuperRate: beschleunigt die Kurve nach außen.
            float superFactor = 1f / Mathf.Max(1f - x * superRate, 0.01f);

            return expoStick * baseRate * superFactor;
        }
    }
}
