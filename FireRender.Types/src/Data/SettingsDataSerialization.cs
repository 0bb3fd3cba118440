/*
 * Serialize opens or creates the key and writes nine SettingsData properties, each under its own
 * property name. Deserialize starts from a fresh SettingsData and replaces each property only with
 * a value it can read back. Writing and reading go through Write and TryRead* extension methods on
 * RegistryKey. Each read is given the property's current value as its fallback. The two methods
 * must stay in step: a property written but never read is lost on load, and one read but never
 * written always keeps its default.
 */
using Microsoft.Win32;

namespace FireRender.Types.Data
{
    /// <summary>
    /// Stores SettingsData as named values in a current-user registry key. Values that are missing
    /// or cannot be read back take SettingsData's own defaults.
    /// </summary>
    public class SettingsDataSerialization
    {
        public const string KeyPath = @"Software\TormeDor\SOLIDWORKS\RenderSettings";

        public void Serialize(SettingsData settings)
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, returning it
            // writable; the using block closes it after the writes.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.Write(nameof(SettingsData.RenderingType), settings.RenderingType);
                key.Write(nameof(SettingsData.AllowUncertifiedDevices), settings.AllowUncertifiedDevices);
                key.Write(nameof(SettingsData.ReportUncertifiedDevices), settings.ReportUncertifiedDevices);
                key.Write(nameof(SettingsData.FirstPromptAllowingUncertifiedDevices), settings.FirstPromptAllowingUncertifiedDevices);
                key.Write(nameof(SettingsData.NotifyOnRenderCompletion), settings.NotifyOnRenderCompletion);
                key.Write(nameof(SettingsData.AutoSynchronize), settings.AutoSynchronize);
                key.Write(nameof(SettingsData.InteractiveAASamples), settings.InteractiveAASamples);
                // Null strings are written as empty strings, so both string values are present
                // after every save.
                key.Write(nameof(SettingsData.TraceOutputPath), settings.TraceOutputPath ?? "");
                key.Write(nameof(SettingsData.LatestVersionURL), settings.LatestVersionURL ?? "");
            }
        }

        public SettingsData Deserialize()
        {
            var settings = new SettingsData();
            // OpenSubKey without a writable flag opens the key read-only and returns null when it
            // doesn't exist, e.g. before the first Serialize.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                if (key == null)
                {
                    // With no key, every property keeps the default set by the SettingsData
                    // constructor.
                    return settings;
                }

                settings.RenderingType = key.TryReadEnum(nameof(SettingsData.RenderingType), settings.RenderingType);
                settings.AllowUncertifiedDevices = key.TryReadBool(nameof(SettingsData.AllowUncertifiedDevices), settings.AllowUncertifiedDevices);
                settings.ReportUncertifiedDevices = key.TryReadBool(nameof(SettingsData.ReportUncertifiedDevices), settings.ReportUncertifiedDevices);
                settings.FirstPromptAllowingUncertifiedDevices = key.TryReadBool(nameof(SettingsData.FirstPromptAllowingUncertifiedDevices), settings.FirstPromptAllowingUncertifiedDevices);
                settings.NotifyOnRenderCompletion = key.TryReadBool(nameof(SettingsData.NotifyOnRenderCompletion), settings.NotifyOnRenderCompletion);
                settings.AutoSynchronize = key.TryReadBool(nameof(SettingsData.AutoSynchronize), settings.AutoSynchronize);
                // Read as an unsigned integer; the current default is the fallback, as for every
                // read here.
                settings.InteractiveAASamples = key.TryReadUInt(nameof(SettingsData.InteractiveAASamples), settings.InteractiveAASamples);
                settings.TraceOutputPath = key.TryReadString(nameof(SettingsData.TraceOutputPath), settings.TraceOutputPath);
                settings.LatestVersionURL = key.TryReadString(nameof(SettingsData.LatestVersionURL), settings.LatestVersionURL);
            }
            return settings;
        }
    }
}
