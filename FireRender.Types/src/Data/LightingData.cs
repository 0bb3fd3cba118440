/*
 * Holds two lighting multipliers, environment and emissive, both 1.0 by default, with a copy
 * constructor and exact value equality.
 */
using System;

namespace FireRender.Types.Data
{
    public class LightingData : IEquatable<LightingData>
    {
        public double EnvironmentMultiplier;
        public double EmissiveMultiplier;

        public LightingData()
        {
            EnvironmentMultiplier = 1.0;
            EmissiveMultiplier = 1.0;
        }

        public LightingData(double ambientMultiplier, double emissiveMultipler)
        {
            EnvironmentMultiplier = ambientMultiplier;
            EmissiveMultiplier = emissiveMultipler;
        }

        public LightingData(LightingData other)
            : this(other.EnvironmentMultiplier, other.EmissiveMultiplier)
        {
        }

        /// <summary>
        /// Uses exact double comparison, so values that differ only by rounding are unequal.
        /// </summary>
        public bool Equals(LightingData other)
        {
            return other != null &&
                EnvironmentMultiplier == other.EnvironmentMultiplier &&
                EmissiveMultiplier == other.EmissiveMultiplier;
        }
    }
}
