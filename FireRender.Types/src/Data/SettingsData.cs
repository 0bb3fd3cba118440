/*
 * Holds the rendering preferences with fixed defaults and persists them through
 * SettingsDataSerialization, using the static WriteToRegistry and LoadFromRegistry. Copy builds a
 * new instance that carries over every settable property. Equals and GetHashCode cover the same
 * ten members, CachePath included. Every member except CachePath is settable, so an instance's
 * hash changes whenever one of them changes, and an instance should not be mutated while it sits
 * in a hash-based collection.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace FireRender.Types.Data
{
    public class SettingsData : IEquatable<SettingsData>
    {
        /// <summary>
        /// Each instance's initializer computes this from the current user's local application data
        /// folder. It therefore cannot be copied, and instances created under the same user get
        /// equal paths.
        /// </summary>
        public string CachePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TormeDor\\SOLIDWORKS\\ShaderCache");

        public SettingsData()
        {
            RenderingType = RenderType.GPU;
            AllowUncertifiedDevices = false;
            ReportUncertifiedDevices = true;
            FirstPromptAllowingUncertifiedDevices = true;
            // The trace path comes from the temp folder when the object is constructed, not when
            // the path is used.
            TraceOutputPath = GetDefaultTracePath();
            NotifyOnRenderCompletion = true;
            AutoSynchronize = true;
            InteractiveAASamples = 1;
            LatestVersionURL = "";
        }

        public RenderType RenderingType { get; set; }
        public bool AllowUncertifiedDevices { get; set; }
        public bool ReportUncertifiedDevices { get; set; }
        public bool FirstPromptAllowingUncertifiedDevices { get; set; }
        public bool NotifyOnRenderCompletion { get; set; }
        public bool AutoSynchronize { get; set; }
        public uint InteractiveAASamples { get; set; }
        public string TraceOutputPath { get; set; }
        public string LatestVersionURL { get; set; }

        private static string GetDefaultTracePath()
        {
            return Path.Combine(Path.GetTempPath(), "RPRTrace");
        }

        /// <summary>
        /// Each call creates a new SettingsDataSerialization, so these methods hold no serializer
        /// between a write and a later read.
        /// </summary>
        public static void WriteToRegistry(SettingsData settings)
        {
            new SettingsDataSerialization().Serialize(settings);
        }

        public static SettingsData LoadFromRegistry()
        {
            return new SettingsDataSerialization().Deserialize();
        }

        public SettingsData Copy()
        {
            // The parameterless constructor runs first, and the initializer then overwrites every
            // settable property, so the constructor's defaults never survive into the copy.
            // CachePath is recomputed by the new instance's initializer, not copied.
            return new SettingsData()
            {
                RenderingType = this.RenderingType,
                AllowUncertifiedDevices = this.AllowUncertifiedDevices,
                ReportUncertifiedDevices = this.ReportUncertifiedDevices,
                FirstPromptAllowingUncertifiedDevices = this.FirstPromptAllowingUncertifiedDevices,
                TraceOutputPath = this.TraceOutputPath,
                NotifyOnRenderCompletion = this.NotifyOnRenderCompletion,
                AutoSynchronize = this.AutoSynchronize,
                InteractiveAASamples = this.InteractiveAASamples,
                LatestVersionURL = this.LatestVersionURL
            };
        }

        public override bool Equals(object obj) => obj is SettingsData other && Equals(other);

        public static bool operator ==(SettingsData first, SettingsData second)
            => (first is null) ? second is null : first.Equals(second);

        public static bool operator !=(SettingsData first, SettingsData second) => !(first == second);

        public bool Equals(SettingsData other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // The string members use object.Equals, so null on both sides counts as equal. The
            // reference check above returns early when an instance is compared with itself.
            return object.Equals(this.CachePath, other.CachePath)
                && this.RenderingType.Equals(other.RenderingType)
                && this.AllowUncertifiedDevices.Equals(other.AllowUncertifiedDevices)
                && this.ReportUncertifiedDevices.Equals(other.ReportUncertifiedDevices)
                && this.FirstPromptAllowingUncertifiedDevices.Equals(other.FirstPromptAllowingUncertifiedDevices)
                && object.Equals(this.TraceOutputPath, other.TraceOutputPath)
                && this.NotifyOnRenderCompletion.Equals(other.NotifyOnRenderCompletion)
                && this.AutoSynchronize.Equals(other.AutoSynchronize)
                && object.Equals(this.LatestVersionURL, other.LatestVersionURL)
                && this.InteractiveAASamples.Equals(other.InteractiveAASamples);
        }
        
        public override int GetHashCode()
        {
            int hash = 47;
            // A null CachePath or TraceOutputPath is skipped instead of being mixed in. Every
            // other member is always mixed in, and each bool adds 0 or 1 after the multiply.
            if (CachePath != null) { hash = hash * 53 ^ CachePath.GetHashCode(); }
            hash = hash * 53 ^ RenderingType.GetHashCode();
            hash = hash * 53 ^ AllowUncertifiedDevices.GetHashCode();
            hash = hash * 53 ^ ReportUncertifiedDevices.GetHashCode();
            hash = hash * 53 ^ FirstPromptAllowingUncertifiedDevices.GetHashCode();
            hash = hash * 53 ^ NotifyOnRenderCompletion.GetHashCode();
            hash = hash * 53 ^ AutoSynchronize.GetHashCode();
            hash = hash * 53 ^ InteractiveAASamples.GetHashCode();
            hash = hash * 53 ^ LatestVersionURL.GetHashCode();
            if (TraceOutputPath != null) { hash = hash * 53 ^ TraceOutputPath.GetHashCode(); }

            return hash;
        }
        
    }
}
