/*
 * Checks that SettingsData is written to and read back from the current user's registry key at
 * SettingsDataSerialization.KeyPath. The constructor and Dispose both delete that key, and xUnit
 * creates a new instance for each test, so every test starts and ends without the key. The tests
 * cover a full round trip, defaults when the key is missing, and how each reader handles values
 * that are malformed or of the wrong registry kind.
 */
using FireRender.Types;
using FireRender.Types.Data;
using Microsoft.Win32;
using Xunit;

namespace FireRender.Tests.Types
{
    /// <summary>
    /// User settings kept in the registry (file-backed under Mono). Each test removes the
    /// key it leaves behind.
    /// </summary>
    public class SettingsTests : System.IDisposable
    {
        /// <summary>
        /// Clears any key left behind before the test runs.
        /// </summary>
        public SettingsTests() => Dispose();

        /// <summary>
        /// Passing false keeps the delete from throwing when the key is absent.
        /// </summary>
        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(SettingsDataSerialization.KeyPath, false);

        [Fact]
        public void WrittenSettingsLoadBackEqual()
        {
            // At least one value differs from a default instance, which the inequality check below
            // relies on.
            var settings = new SettingsData
            {
                RenderingType = RenderType.GPU3,
                AllowUncertifiedDevices = true,
                ReportUncertifiedDevices = false,
                FirstPromptAllowingUncertifiedDevices = false,
                NotifyOnRenderCompletion = false,
                AutoSynchronize = false,
                InteractiveAASamples = 7,
                TraceOutputPath = "/tmp/trace",
                LatestVersionURL = "http://example.com/v2"
            };

            SettingsData.WriteToRegistry(settings);
            SettingsData loaded = SettingsData.LoadFromRegistry();

            Assert.Equal(settings, loaded);
            Assert.NotEqual(new SettingsData(), loaded);
            Assert.Equal(settings, settings.Copy());
        }

        [Fact]
        public void MissingKeyGivesDefaults()
        {
            Assert.Equal(new SettingsData(), SettingsData.LoadFromRegistry());
        }

        [Fact]
        public void ValuesOfTheWrongKindFallBackAsTheReadersSay()
        {
            // Each value below has the wrong kind or an unusable value for its setting, and the
            // matching assertions record the reader's fallback.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsDataSerialization.KeyPath))
            {
                key.SetValue("RenderingType", "NoSuchDevice");
                key.SetValue("AllowUncertifiedDevices", "yes");
                key.SetValue("ReportUncertifiedDevices", "False");
                key.SetValue("NotifyOnRenderCompletion", 0, RegistryValueKind.DWord);
                key.SetValue("AutoSynchronize", 5, RegistryValueKind.DWord);
                key.SetValue("InteractiveAASamples", "-3");
                key.SetValue("TraceOutputPath", "");
                key.SetValue("LatestVersionURL", 42, RegistryValueKind.DWord);
            }

            SettingsData loaded = SettingsData.LoadFromRegistry();
            var defaults = new SettingsData();

            // The unknown device name falls back to GPU.
            Assert.Equal(RenderType.GPU, loaded.RenderingType);
            // "yes" reads as false, and so does the string "False".
            Assert.False(loaded.AllowUncertifiedDevices);
            Assert.False(loaded.ReportUncertifiedDevices);
            Assert.False(loaded.NotifyOnRenderCompletion);
            // A DWord of 5 reads as true, while 0 reads as false.
            Assert.True(loaded.AutoSynchronize);
            // The string "-3" ends up as 1.
            Assert.Equal(1u, loaded.InteractiveAASamples);
            Assert.Equal(defaults.TraceOutputPath, loaded.TraceOutputPath);
            // The DWord 42 is read back as the text "42".
            Assert.Equal("42", loaded.LatestVersionURL);
            // This value was never written, so it is loaded as true.
            Assert.True(loaded.FirstPromptAllowingUncertifiedDevices);
        }
    }
}
