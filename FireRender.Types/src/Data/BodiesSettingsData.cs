using System;

namespace FireRender.Types.Data
{
    /// <summary>
    /// Per-body scene settings section. It holds no values yet, so any two instances are equal.
    /// </summary>
    public class BodiesSettingsData : IEquatable<BodiesSettingsData>
    {
        public BodiesSettingsData()
        {
        }

        public BodiesSettingsData(BodiesSettingsData other)
        {
        }

        public bool Equals(BodiesSettingsData other)
        {
            return other != null;
        }
    }

    /// <summary>
    /// Environment scene settings section, shared with the lighting in exported settings. It holds
    /// no values yet, so any two instances are equal.
    /// </summary>
    public class EnvironmentSettingsData : IEquatable<EnvironmentSettingsData>
    {
        public EnvironmentSettingsData()
        {
        }

        public EnvironmentSettingsData(EnvironmentSettingsData other)
        {
        }

        public bool Equals(EnvironmentSettingsData other)
        {
            return other != null;
        }
    }
}
