/*
 * Floor shadow, reflection and roughness values, with defaults of 0.5, 1.0 and 0.0, a copy
 * constructor and a Copy method built on it. Equality compares the three doubles exactly with
 * double.Equals.
 */
using System;

namespace FireRender.Types.Data
{
    public class FloorSettingsData : IEquatable<FloorSettingsData>
    {
        public double ShadowIntensity { get; set; }
        public double ReflectionIntensity { get; set; }
        public double Roughness { get; set; }

        public FloorSettingsData()
        {
            ShadowIntensity = 0.5;
            ReflectionIntensity = 1.0;
            Roughness = 0.0;
        }

        public FloorSettingsData(FloorSettingsData other)
        {
            ShadowIntensity = other.ShadowIntensity;
            ReflectionIntensity = other.ReflectionIntensity;
            Roughness = other.Roughness;
        }

        /// <summary>
        /// All three values must be exactly equal, so a change as small as 0.5 versus 0.5000001
        /// gives false. A null argument also gives false.
        /// </summary>
        public bool Equals(FloorSettingsData other)
        {
            if (other != null)
            {
                if (ShadowIntensity.Equals(other.ShadowIntensity))
                {
                    if (ReflectionIntensity.Equals(other.ReflectionIntensity))
                    {
                        if (Roughness.Equals(other.Roughness))
                            return true;
                    }
                }
            }
            return false;
        }

        public FloorSettingsData Copy()
        {
            return new FloorSettingsData(this);
        }
    }
}
