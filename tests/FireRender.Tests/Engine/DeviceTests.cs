using System;
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types;
using FireRender.Types.Data;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Job 13: render devices read from the renderer's GPU slots, the creation flag of the saved
    /// choice and the fallback to the CPU. The device list is kept once per process, so each case
    /// probes in an application domain of its own with the GPU names it sets.
    /// </summary>
    public class DeviceTests
    {
        private const uint Gpu0 = (uint)Rpr.CreationFlags.ENABLE_GPU0, Gpu1 = (uint)Rpr.CreationFlags.ENABLE_GPU1;
        private const uint Gpu2 = (uint)Rpr.CreationFlags.ENABLE_GPU2, Cpu = (uint)Rpr.CreationFlags.ENABLE_CPU;

        [Fact]
        public void DevicesListAllGpusFirstAndCpuLastAndAMissingChoiceFallsBackToCpu()
        {
            Probe(new[] { "Test Pro W1", "Generic GPU" }, probe =>
            {
                Assert.Equal(new[] { $"All GPUs|{RenderType.SingleGPU}|{Gpu0 | Gpu1}|True", $"Test Pro W1|GPU0|{Gpu0}|True",
                    $"Generic GPU|GPU1|{Gpu1}|False", $"CPU|CPU|{Cpu}|True" }, probe.Devices(true));
                Assert.Equal(new[] { "All GPUs", "Test Pro W1", "CPU" }, probe.Devices(false).Select(d => d.Split('|')[0]));

                // the default choice is all GPUs
                Assert.Equal($"{Gpu0 | Gpu1}|{RenderType.SingleGPU}|{RenderType.SingleGPU}", probe.CreationFlag(new SettingsData().RenderingType));
                Assert.Equal($"{Gpu1}|GPU1|GPU1", probe.CreationFlag(RenderType.GPU1));
                Assert.Equal($"{Cpu}|CPU|CPU", probe.CreationFlag(RenderType.CPU));
                // a device that is gone: the choice turns to the CPU, in the settings and in the registry
                Assert.Equal($"{Cpu}|CPU|CPU", probe.CreationFlag(RenderType.GPU5));
            });
        }

        [Fact]
        public void SlotsWithoutADeviceAreSkippedAndUncertifiedGpusAreListedOnlyWhenAllowed()
        {
            Probe(new[] { "Generic GPU", null, "No Device Found", "Other GPU" }, probe =>
            {
                Assert.Equal(new[] { $"All GPUs|{RenderType.SingleGPU}|{Gpu0 | (uint)Rpr.CreationFlags.ENABLE_GPU3}|False",
                    $"Generic GPU|GPU0|{Gpu0}|False", $"Other GPU|GPU3|{(uint)Rpr.CreationFlags.ENABLE_GPU3}|False",
                    $"CPU|CPU|{Cpu}|True" }, probe.Devices(true));
                Assert.Equal(new[] { $"CPU|CPU|{Cpu}|True" }, probe.Devices(false));
                Assert.Equal($"{Cpu}|CPU|CPU", probe.CreationFlag(RenderType.GPU2));

                // the check without its warning: nothing to report once reporting is off
                Assert.Equal("GPU0|False", probe.DeviceCheck(RenderType.GPU0, report: false));
            });

            Probe(new string[0], probe =>
            {
                Assert.Equal(new[] { $"CPU|CPU|{Cpu}|True" }, probe.Devices(true));
                // without a GPU the default choice falls back to the CPU
                Assert.Equal($"{Cpu}|CPU|CPU", probe.CreationFlag(new SettingsData().RenderingType));
            });

            Probe(new[] { "Test RX 1", null, "Test Pro W2" }, probe =>
            {
                Assert.Equal($"{Gpu0 | Gpu2}|{RenderType.SingleGPU}|{RenderType.SingleGPU}", probe.CreationFlag(RenderType.SingleGPU));
                // every device certified: the check changes nothing
                Assert.Equal("GPU2|True", probe.DeviceCheck(RenderType.GPU2, report: true));
            });
        }

        /// <summary>
        /// Runs the checks against RprDevices in a new application domain whose renderer reports
        /// the given GPU names; the registry settings are put back afterwards.
        /// </summary>
        private static void Probe(string[] gpuNames, Action<DeviceProbe> checks)
        {
            var domain = AppDomain.CreateDomain("devices", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                var probe = (DeviceProbe)domain.CreateInstanceAndUnwrap(typeof(DeviceProbe).Assembly.FullName, typeof(DeviceProbe).FullName);
                probe.Start(gpuNames);
                try
                {
                    checks(probe);
                }
                finally
                {
                    probe.RestoreSettings();
                }
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public class DeviceProbe : MarshalByRefObject
        {
            private SettingsData _saved;

            public void Start(string[] gpuNames)
            {
                _saved = SettingsData.LoadFromRegistry();
                Rpr.GpuNames = gpuNames;
            }

            public void RestoreSettings() => SettingsData.WriteToRegistry(_saved);

            public string[] Devices(bool allowUncertified) => RprDevices.GetRenderDevices(allowUncertified)
                .Select(d => $"{d.Name}|{d.RenderType}|{d.Flag}|{d.IsWhiteListed}").ToArray();

            /// <summary>
            /// Saves a choice, then gives its flag and the choice in the settings and in the registry.
            /// </summary>
            public string CreationFlag(RenderType renderType)
            {
                var settings = SettingsData.LoadFromRegistry();
                settings.RenderingType = renderType;
                SettingsData.WriteToRegistry(settings);
                var flag = RprDevices.GetCreationFlag(settings);
                return $"{flag}|{settings.RenderingType}|{SettingsData.LoadFromRegistry().RenderingType}";
            }

            /// <summary>
            /// Saves a choice and the report flag, runs the device check and reads both back.
            /// </summary>
            public string DeviceCheck(RenderType renderType, bool report)
            {
                var settings = SettingsData.LoadFromRegistry();
                settings.RenderingType = renderType;
                settings.ReportUncertifiedDevices = report;
                SettingsData.WriteToRegistry(settings);
                RprDevices.RunDeviceCheck();
                settings = SettingsData.LoadFromRegistry();
                return $"{settings.RenderingType}|{settings.ReportUncertifiedDevices}";
            }
        }
    }
}
