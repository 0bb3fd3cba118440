using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types;
using FireRender.Types.Data;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Render devices read from the renderer's GPU slots, the creation flag of the saved
    /// choice and the fallback to the CPU. The device list is kept once per process, so each probe
    /// sets its GPU names and clears RprDevices' cached list and flags first.
    /// </summary>
    public class DeviceTests
    {
        private const uint Gpu0 = (uint)Rpr.CreationFlags.ENABLE_GPU0, Gpu1 = (uint)Rpr.CreationFlags.ENABLE_GPU1;
        private const uint Gpu2 = (uint)Rpr.CreationFlags.ENABLE_GPU2, Cpu = (uint)Rpr.CreationFlags.ENABLE_CPU;
        private const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Static;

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
        /// Runs the checks against RprDevices with a fresh device list from a renderer that reports
        /// the given GPU names; the registry settings and the GPU names are put back afterwards.
        /// </summary>
        private static void Probe(string[] gpuNames, Action<DeviceProbe> checks)
        {
            var probe = new DeviceProbe();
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

        public class DeviceProbe
        {
            private SettingsData _saved;
            private string[] _savedGpuNames;

            public void Start(string[] gpuNames)
            {
                _saved = SettingsData.LoadFromRegistry();
                _savedGpuNames = Rpr.GpuNames;
                UseGpus(gpuNames);
            }

            public void RestoreSettings()
            {
                SettingsData.WriteToRegistry(_saved);
                UseGpus(_savedGpuNames);
            }

            /// <summary>
            /// Sets the renderer's GPU names and clears RprDevices' cached list and flags, so they are read again.
            /// </summary>
            private static void UseGpus(string[] gpuNames)
            {
                Rpr.GpuNames = gpuNames;
                var devices = typeof(RprDevices);
                var read = (Func<IEnumerable<RprRenderDevice>>)Delegate.CreateDelegate(typeof(Func<IEnumerable<RprRenderDevice>>),
                    devices.GetMethod("ReadRenderDevices", NonPublic));
                devices.GetField("renderDevices", NonPublic).SetValue(null, new Lazy<IEnumerable<RprRenderDevice>>(read));
                devices.GetField("allGPUsFlag", NonPublic).SetValue(null, null);
                devices.GetField("allGPUsPlusCPUFlag", NonPublic).SetValue(null, null);
            }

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
