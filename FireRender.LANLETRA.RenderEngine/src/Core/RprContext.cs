/*
 * Wraps the native render context. The constructor registers the Tahoe64.dll plugin, creates the
 * context with a shader cache folder, and then builds the scene, which Dispose releases before the
 * context itself. At run time the context's sample count and recursion depth are changed when
 * switching between interactive and final quality, and the ray-cast epsilon is scaled by camera
 * distance. Static helpers control API tracing and the shader cache path; ExportScene writes the
 * scene to a file through RprLoadStore; PrintParameterInfo logs every context parameter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using FireRender.LANLETRA.RenderEngine.Materials;
using FireRender.LANLETRA.RenderEngine.Settings;
using FireRender.Types;
using FireRender.Types.Common;
using FireRender.Types.Data;
using FireRender.Types.Maths;
using FireRender.Types.Patterns;
using FireRender.Types.Utils;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	public class RprContext : RprObject
	{
		public RprContext()
		{
			// Initialize fills _ptr, which the scene constructor reads through Ptr, so it must run
			// first.
			Initialize();

			Scene = new RprScene(this);
		}

		public override void Dispose()
		{
			Scene.Dispose();
			Singleton<Engine>.Instance.DeleteScene();

			base.Dispose();
		}

		public void Render()
		{
			var renderStopwatch = Stopwatch.StartNew();

			Rpr.ContextRender(Ptr);

			Log.Debug("Context Render took " + renderStopwatch.GetElapsedSeconds(6) + " seconds", false);
		}

		public void SetInteractive(bool interactive, RprQualitySettings quality)
		{
			// Repeated calls with the same mode return early. Quality settings are therefore
			// pushed only when the mode flips, and a first call with false does nothing because
			// the field starts false.
			if (_interactive == interactive)
			{
				return;
			}

			if (interactive)
			{
				Rpr.ContextSetParameter1u(Ptr, "aasamples", _interactiveAASamples);
				// Interactive mode caps recursion at 8. For example, a MaxRayDepth of 12 becomes
				// 8, while 5 stays 5.
				Rpr.ContextSetParameter1u(Ptr, "maxRecursion", Math.Min(8u, quality.MaxRayDepth));
			}
			else
			{
				Rpr.ContextSetParameter1u(Ptr, "aasamples", quality.AASamples);
				Rpr.ContextSetParameter1u(Ptr, "maxRecursion", quality.MaxRayDepth);
			}

			_interactive = interactive;
		}

		public void UpdateRayCastEpsilon(float cameraDistance)
		{
			// The distance is scaled by 10000 to get the interpolation factor; for example, a
			// distance of 2500 gives 0.25. Whatever the distance, including negative or beyond
			// 10000, the clamp keeps the result within 0.000001 to 0.01.
			float rayCastEpsilonLerp = cameraDistance / MaxRayCastEpsilonDistance;
			float newRayCastEpsilon = Maths.Lerp(MinRayCastEpsilon, MaxRayCastEpsilon, rayCastEpsilonLerp);
			newRayCastEpsilon = Maths.Clamp(newRayCastEpsilon, MinRayCastEpsilon, MaxRayCastEpsilon);

			Rpr.ContextSetParameter1f(Ptr, "raycastepsilon", newRayCastEpsilon);
		}

		public void ResetRayCastEpsilon()
		{
			// 0.0001 lies inside the min and max range used by UpdateRayCastEpsilon.
			Rpr.ContextSetParameter1f(Ptr, "raycastepsilon", DefaultRayCastEpsilon);
		}

		public void ExportScene(string path)
		{
			MaterialWorker.UpdateDecalDescriptions();

			var apiNames = new[] { "SolidWorks" };
			var apiValues = new[] { 1 };
			// Four bytes hold the single int value passed as a custom export parameter. The buffer
			// is freed after the export call returns or throws.
			var ptrToApiValues = Marshal.AllocHGlobal(4);
			try
			{
				Marshal.Copy(apiValues, 0, ptrToApiValues, 1);

				// The count argument 1 must match both the length of apiNames and the number of
				// ints copied into the buffer.
				RprLoadStore.Export(path, Ptr, Scene.Ptr, 1, apiNames, ptrToApiValues);
			}
			finally
			{
				Marshal.FreeHGlobal(ptrToApiValues);
			}
		}

		public static void SetTracePath(string path)
		{
			// Tracing is switched off before the folder changes and switched back on only after a
			// non-blank folder is set. A null or blank path leaves tracing off and clears the
			// stored path.
			Rpr.ContextSetParameter1u(IntPtr.Zero, "tracing", 0u);

			if (!string.IsNullOrWhiteSpace(path))
			{
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}

				Rpr.ContextSetParameterString(IntPtr.Zero, "tracingfolder", path);
				_tracePath = path;

				Rpr.ContextSetParameter1u(IntPtr.Zero, "tracing", 1u);
			}
			else
			{
				_tracePath = null;
			}
		}

		public static string GetTracePath() => _tracePath;

		public static string GetShaderCachePath(SettingsData settings)
		{
			// The folder name is the API version number written as eight uppercase hex digits. It
			// is the same number that Initialize passes to CreateContext, so each API version gets
			// its own cache folder.
			var apiPath = "API_" + 268596480.ToString("X8");
			return Path.Combine(settings.CachePath, apiPath);
		}

		public unsafe void PrintParameterInfo()
		{
			long[] parameterCount = new long[1];
			// The native call writes a 64-bit count through a pointer to a pinned array element.
			fixed (long* parameterCountPtr = &parameterCount[0])
			{
				Rpr.ContextGetInfo(Ptr, Rpr.ContextInfo.PARAMETER_COUNT, (ulong)sizeof(long), new IntPtr(parameterCountPtr), IntPtr.Zero);
			}

			for (int parameterIndex = 0; parameterIndex < parameterCount[0]; ++parameterIndex)
			{
				string name = Rpr.ContextGetStringParameterInfo(Ptr, parameterIndex, Rpr.ParameterInfo.NAME_STRING);
				var paramType = (Rpr.ParameterType)Rpr.ContextGetUintParameterInfo(Ptr, parameterIndex, Rpr.ParameterInfo.TYPE);
				string value = null;

				// Parameters of any other type are logged with an empty value.
				switch (paramType)
				{
					case Rpr.ParameterType.FLOAT:
						value = Rpr.ContextGetFloatParameterInfo(Ptr, parameterIndex, Rpr.ParameterInfo.VALUE).ToString();
						break;
					case Rpr.ParameterType.UINT:
						value = Rpr.ContextGetUintParameterInfo(Ptr, parameterIndex, Rpr.ParameterInfo.VALUE).ToString();
						break;
					case Rpr.ParameterType.STRING:
						value = Rpr.ContextGetStringParameterInfo(Ptr, parameterIndex, Rpr.ParameterInfo.VALUE);
						break;
				}

				Log.Info(name + " = " + value);
			}
		}

		private void Initialize()
		{
			var settings = SettingsData.LoadFromRegistry();
			_interactiveAASamples = settings.InteractiveAASamples;

			// GetCreationFlag runs before the CPU check below, so that check sees any rendering
			// type GetCreationFlag may have changed in settings.
			var creationFlags = RprDevices.GetCreationFlag(settings);
			// Read after GetCreationFlag, which may fall back to the CPU. The CPU and both CPU
			// precision modes count as CPU rendering.
			IsUsingCpu = settings.RenderingType == RenderType.CPU || settings.RenderingType == RenderType.CpuDoublePrecision || settings.RenderingType == RenderType.CpuSinglePrecision;
			var pluginPath = Path.Combine(IoUtils.GetExecutingDirectory(), "Tahoe64.dll");

			var plugin = Rpr.RegisterPlugin(pluginPath);
			// RegisterPlugin reports failure as -1, and no context is created in that case.
			if (plugin == -1)
			{
				throw new Exception($"\"Tahoe64.dll\" not registered by \"{pluginPath}\" path");
			}

			uint apiVersion = 268596480;

			int[] plugins = { plugin };
			int pluginCount = plugins.Length;
			var shaderCachePath = GetShaderCachePath(settings);
			// This records whether the cache folder existed before this run, and is checked before
			// the folder is created.
			ShaderCachePathExists = Directory.Exists(shaderCachePath);

			if(!ShaderCachePathExists)
			{
				Directory.CreateDirectory(shaderCachePath);
			}

			Rpr.CreateContext(apiVersion, plugins, pluginCount, creationFlags, IntPtr.Zero, shaderCachePath, out _ptr);
			Rpr.ContextSetActivePlugin(Ptr, plugin);

			Log.Info("ProRender context initialized");
		}

		private bool _interactive;
		private static string _tracePath;

		/// <summary>
		/// These are the bounds and reset value of the ray-cast epsilon; the default sits between
		/// the minimum and maximum.
		/// </summary>
		private const float DefaultRayCastEpsilon = 0.0001f;
		private const float MaxRayCastEpsilon = 0.01f;
		private const float MinRayCastEpsilon = 0.000001f;
		private const float MaxRayCastEpsilonDistance = 10000f;

		public RprScene Scene { get; private set; }

		public bool ShaderCachePathExists { get; private set; }

		public bool IsUsingCpu { get; private set; }

		/// <summary>
		/// Initialize overwrites this with the interactive sample count from settings.
		/// </summary>
		private uint _interactiveAASamples = 1;
	}
}
