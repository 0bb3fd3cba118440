/*
 * Finds which render devices the native renderer can use, keeps that list for the life of the
 * process, and turns a saved render choice into the flag bits used to create a render context. The
 * list is built once, on first use, by registering the plugin and opening one trial context for
 * each GPU slot; every other member reads that cached list. GetCreationFlag checks the saved
 * choice against the list first, and if the choice is missing it rewrites the stored settings to
 * CPU before mapping the choice to flags. RunDeviceCheck uses the same list to warn once about
 * devices outside the white list and to pick a default choice.
 */
using FireRender.Types;
using FireRender.Types.Common;
using FireRender.Types.Data;
using FireRender.Types.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Rpr = FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	public class RprDevices
	{
		/// <summary>
		/// Built on first access by ReadRenderDevices; with the default Lazy mode an exception
		/// thrown while building is cached and rethrown on every later access.
		/// </summary>
		private static Lazy<IEnumerable<RprRenderDevice>> renderDevices = new Lazy<IEnumerable<RprRenderDevice>>(ReadRenderDevices);

		private static uint? allGPUsFlag;
		public static uint AllGPUsFlag
		{
			get
			{
				if (!allGPUsFlag.HasValue)
				{
					// The flag comes from the "All GPUs" entry, which holds the OR of every GPU
					// found; when no GPU was found FirstOrDefault gives 0, and that 0 is cached
					// like any other value.
					allGPUsFlag = RenderDevices.Where(rd => rd.RenderType == RenderType.SingleGPU).Select(rd => rd.Flag).FirstOrDefault();
				}

				return allGPUsFlag.Value;
			}
		}

		private static uint? allGPUsPlusCPUFlag;
		public static uint AllGPUsPlusCPUFlag
		{
			get
			{
				if (!allGPUsPlusCPUFlag.HasValue)
				{
					// FirstOrDefault gives 0 when the list has no HybridGPU entry, and the cached
					// value then stays 0.
					allGPUsPlusCPUFlag = RenderDevices.Where(rd => rd.RenderType == RenderType.HybridGPU).Select(rd => rd.Flag).FirstOrDefault();
				}

				return allGPUsPlusCPUFlag.Value;
			}
		}

		private static IEnumerable<RprRenderDevice> RenderDevices
		{
			get
			{
				return renderDevices.Value;
			}
		}

		public static IEnumerable<RprRenderDevice> GetRenderDevices(bool allowUncertified)
		{
			if (!allowUncertified)
			{
				// Certified means white listed; the CPU entry is always white listed, so the
				// filtered list still holds at least that entry.
				return RenderDevices.Where(rd => rd.IsWhiteListed);
			}

			return RenderDevices;
		}

		public static uint GetCreationFlag(SettingsData settings)
		{
			// may override it here if the selected RenderType is not available (e.g. device was disabled or removed)
			CheckSelectedRenderTypeIsAvailable(settings);

            // The switch reads the choice after the availability check, so a choice that was reset
            // to CPU there returns ENABLE_CPU. For example, a saved GPU3 with only GPU0 present
            // becomes CPU.
            switch (settings.RenderingType)
			{
				case RenderType.SingleGPU:
					return AllGPUsFlag;

				case RenderType.HybridGPU:
					return AllGPUsPlusCPUFlag;

				case RenderType.CPU:
					return (uint)Rpr.CreationFlags.ENABLE_CPU;

				case RenderType.GPU0:
					return (uint)Rpr.CreationFlags.ENABLE_GPU0;

				case RenderType.GPU1:
					return (uint)Rpr.CreationFlags.ENABLE_GPU1;

				case RenderType.GPU2:
					return (uint)Rpr.CreationFlags.ENABLE_GPU2;

				case RenderType.GPU3:
					return (uint)Rpr.CreationFlags.ENABLE_GPU3;

				case RenderType.GPU4:
					return (uint)Rpr.CreationFlags.ENABLE_GPU4;

				case RenderType.GPU5:
					return (uint)Rpr.CreationFlags.ENABLE_GPU5;

				case RenderType.GPU6:
					return (uint)Rpr.CreationFlags.ENABLE_GPU6;

				case RenderType.GPU7:
					return (uint)Rpr.CreationFlags.ENABLE_GPU7;

                default:
					// Reached for any RenderType not listed above.
					throw new NotSupportedException("Unsupported RenderingType: " + settings.RenderingType);
			}
		}

		/// <summary>
		/// Registers the plugin, then for each of the eight GPU slots creates a context with that
		/// GPU plus the CPU and asks for the GPU's name. Slots that report unsupported or "no
		/// device found" are left out. The "All GPUs" and CPU entries are added afterwards.
		/// </summary>
		private static IEnumerable<RprRenderDevice> ReadRenderDevices()
		{
			var devices = new List<RprRenderDevice>();

			string pluginPath = System.IO.Path.Combine(IoUtils.GetExecutingDirectory(), "Tahoe64.dll");
			int pluginID = Rpr.RegisterPlugin(pluginPath);
			// A plugin ID of -1 means registration failed, so no device can be probed.
			if (pluginID == -1)
			{
				throw new Exception(string.Format("\"{0}\" not registered by \"{1}\" path", "Tahoe64.dll", pluginPath));
			}

			int[] plugIDs = new int[] { pluginID };

			IntPtr context = IntPtr.Zero;
			// Each row pairs a RenderType with the creation flag used to probe it and the info key
			// that reads back its device name.
			var renderDeviceContextInfos = new[]
			{
				new
				{
					RenderType = RenderType.GPU0,
					CreationFlags = Rpr.CreationFlags.ENABLE_GPU0,
					ContextInfoParam = Rpr.ContextInfo.GPU0_NAME,
				},
				new
				{
					RenderType = RenderType.GPU1,
					CreationFlags = Rpr.CreationFlags.ENABLE_GPU1,
					ContextInfoParam = Rpr.ContextInfo.GPU1_NAME,
				},
				new
				{
					RenderType = RenderType.GPU2,
					CreationFlags = Rpr.CreationFlags.ENABLE_GPU2,
					ContextInfoParam = Rpr.ContextInfo.GPU2_NAME,
				},
				new
				{
					RenderType = RenderType.GPU3,
					CreationFlags = Rpr.CreationFlags.ENABLE_GPU3,
					ContextInfoParam = Rpr.ContextInfo.GPU3_NAME,
				},
				new
				{
					RenderType = RenderType.GPU4,
					CreationFlags = Rpr.CreationFlags.ENABLE_GPU4,
					ContextInfoParam = Rpr.ContextInfo.GPU4_NAME,
				},
				new
				{
					RenderType = RenderType.GPU5,
					CreationFlags = Rpr.CreationFlags.ENABLE_GPU5,
					ContextInfoParam = Rpr.ContextInfo.GPU5_NAME,
				},
				new
				{
					RenderType = RenderType.GPU6,
					CreationFlags = Rpr.CreationFlags.ENABLE_GPU6,
					ContextInfoParam = Rpr.ContextInfo.GPU6_NAME,
				},
				new
				{
					RenderType = RenderType.GPU7,
					CreationFlags = Rpr.CreationFlags.ENABLE_GPU7,
					ContextInfoParam = Rpr.ContextInfo.GPU7_NAME,
				},
			};

			foreach (var renderDeviceContextInfo in renderDeviceContextInfos)
			{
				try
				{
					// The CPU flag is combined with the GPU flag only for this trial context; the
					// stored device flag is the GPU flag alone.
					var creationFlags = (uint)renderDeviceContextInfo.CreationFlags | (uint)Rpr.CreationFlags.ENABLE_CPU;
					var renderStatus = Rpr.CreateContextUnchecked(
						268596480,
						plugIDs, 
						plugIDs.Length, 
						creationFlags, 
						IntPtr.Zero, 
						System.IO.Path.GetTempPath(),
						out context
					);

					// An unsupported status means this GPU slot is absent, so the loop moves on to
					// the next slot without adding a device.
					if (renderStatus == Rpr.Status.ERROR_UNSUPPORTED)
					{
						Rpr.ObjectDelete(ref context);
						continue;
					}

					if (renderStatus != Rpr.Status.SUCCESS)
					{
						// Any other failure ends the whole read, and through the Lazy, every later
						// access to the device list.
						throw new RprException(renderStatus, "Context creation failed reading render devices.");
					}

					// The name is read as an ANSI string ending at the first null byte within this
					// fixed 1024-byte buffer.
					int size = 1024;
					IntPtr data = Marshal.AllocHGlobal(size);
					try
					{
						Rpr.ContextGetInfo(context, renderDeviceContextInfo.ContextInfoParam, (ulong)(size), data, IntPtr.Zero);

						// Slots that create a context but have no GPU report a "no device found"
						// name; this text is matched in lowercase.
						string deviceName = Marshal.PtrToStringAnsi(data);

						// include all except "no device found"
						if (!deviceName.ToLowerInvariant().Contains("no device found"))
						{
							bool isWhiteListed = DeviceWhiteList.IsDeviceNameWhiteListed(deviceName);

							Log.Info("Reading render device " + deviceName + ", white listed = " + isWhiteListed, true);

							devices.Add(new RprRenderDevice(renderDeviceContextInfo.RenderType, deviceName, renderDeviceContextInfo.CreationFlags, isWhiteListed));
						}
					}
					finally
					{
						if (data != IntPtr.Zero)
						{
							Marshal.FreeHGlobal(data);
						}

						Rpr.ObjectDelete(ref context);
					}
				}
				finally
				{
					// This outer cleanup also covers the continue on unsupported and the throw on
					// failure, which skip the inner finally.
					Rpr.ObjectDelete(ref context);
				}
			}

			// This runs before the CPU entry is added, so it ORs only GPU flags. For example,
			// finding GPU0 and GPU1 gives ENABLE_GPU0 | ENABLE_GPU1.
			uint combinedGpuFlags = devices.Aggregate(0u, (flags, device) => flags | device.Flag);

			if (devices.Any())
			{
				bool isWhiteListed = devices.Any(d => d.IsWhiteListed);
				// Inserted first and counted as white listed if any single GPU is; it appears only
				// when at least one GPU was found.
				devices.Insert(0, new RprRenderDevice(RenderType.SingleGPU, "All GPUs", combinedGpuFlags, isWhiteListed));
			}

			// The CPU entry is always added last and is always white listed, so the list is never
			// empty.
			devices.Add(new RprRenderDevice(RenderType.CPU, "CPU", Rpr.CreationFlags.ENABLE_CPU, isWhiteListed: true));

			return devices;
		}

		/// <summary>
		/// This checks whether the user-selected RenderType has a corresponding RenderDevice.
		/// An example of when this may occur is when a device is disabled or removed.
		/// In the case a device is no longer available, this will reset the user's render
		/// selection to the CPU.
		/// </summary>
		private static void CheckSelectedRenderTypeIsAvailable(SettingsData settings)
		{
			var selectedRenderType = settings.RenderingType;
			// A choice with no matching entry, such as a GPU slot that is now absent, is replaced
			// by CPU and saved.
			if (!RenderDevices.Any(rd => rd.RenderType == selectedRenderType))
			{
				Log.Warning("Unable to use user-configured render device - falling back to CPU", true);

				settings.RenderingType = RenderType.CPU;

				// write these changes back to registry
				SettingsData.WriteToRegistry(settings);

				return;
			}

			var usedDevices = RenderDevices.Where(rd => rd.RenderType == selectedRenderType).ToList();
			Log.Info("Render device(s): " + string.Join(",", usedDevices.Select(d => d.Name)), true);
		}

		/// <summary>
		/// This method provides us with the opportunity to warn the user
		/// that the hardware in play is outside the tested set.
		/// </summary>
		public static void RunDeviceCheck()
		{
			try
			{
				var settings = SettingsData.LoadFromRegistry();
                // The "All GPUs" entry is left out because it only combines real devices. The CPU
                // is always white listed, so only GPUs can end up in this list.
                RprRenderDevice[] unknownDevices = RenderDevices.Where(rd => !rd.IsWhiteListed && rd.RenderType != RenderType.SingleGPU).ToArray();
				// ReportUncertifiedDevices is cleared below after the warning, so the warning and
				// the choice reset happen only once.
				if (unknownDevices.Any() && settings.ReportUncertifiedDevices)
				{
					var reportString = new StringBuilder().AppendLine(string.Format("Your graphics card(s): {0} have not been certified for use with Radeon ProRender.", string.Join(", ", unknownDevices.Select(rd => rd.Name).ToArray()))).AppendLine();
					// The message depends on whether any white-listed GPU entry exists.
					if (RenderDevices.Any(rd => rd.IsWhiteListed && rd.RenderType != RenderType.CPU))
					{
						reportString.AppendLine("Only certified rendering devices will used by default to avoid any potential rendering or stability issues.");
					}
					else
					{
						reportString.AppendLine("Only CPU will used by default to avoid any potential rendering or stability issues.");
					}

					reportString.AppendLine().AppendLine("You can override this behavior in the Radeon ProRender Properties Page.");

					ShowWarning(reportString.ToString());

					// GetRenderDevices(false) holds "All GPUs" only when some GPU is white listed,
					// so the default becomes all GPUs in that case and CPU otherwise.
					var hasValidGPUs = GetRenderDevices(false).Select(rd => rd.RenderType).Contains(RenderType.SingleGPU);
					if (hasValidGPUs)
					{
						settings.RenderingType = RenderType.SingleGPU;
					}
					else
					{
						settings.RenderingType = RenderType.CPU;
					}

					settings.ReportUncertifiedDevices = false;
					SettingsData.WriteToRegistry(settings);
				}
			}
			catch (Exception exc)
			{
				// Any failure, including one from building the device list or showing the message
				// box, is logged and never thrown.
				Log.Error("Failed to run device check", exc, true);
			}
		}

		/// <summary>
		/// The WPF message box is called apart, so RunDeviceCheck also runs where WPF is missing.
		/// </summary>
		private static void ShowWarning(string text)
		{
			MessageBox.Show(
				text,
				"Radeon ProRender",
				MessageBoxButton.OK,
				MessageBoxImage.Warning
			);
		}
	}
}
