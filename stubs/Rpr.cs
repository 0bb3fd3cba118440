// Stand-in for the renderer's API (outside code, not shipped here). It renders nothing: it keeps every
// object by handle, stores the values it is given on that object, and computes only what the engine reads
// back: frame buffers that ContextRender fills with one value per pixel taken from the scene's lights,
// environment and background, resolves, composites, images, context parameters and a trace file.
// It reports the GPUs named in GpuNames, which is empty unless a test fills it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	public static class Rpr
	{
		#region Types

		public enum Status
		{
			SUCCESS,
			ERROR_UNSUPPORTED,
			ERROR_COMPUTE_API_NOT_SUPPORTED,
			ERROR_OUT_OF_SYSTEM_MEMORY,
			ERROR_OUT_OF_VIDEO_MEMORY,
			ERROR_INVALID_LIGHTPATH_EXPR,
			ERROR_INVALID_IMAGE,
			ERROR_INVALID_AA_METHOD,
			ERROR_UNSUPPORTED_IMAGE_FORMAT,
			ERROR_INVALID_GL_TEXTURE,
			ERROR_INVALID_CL_IMAGE,
			ERROR_INVALID_OBJECT,
			ERROR_INVALID_PARAMETER,
			ERROR_INVALID_TAG,
			ERROR_INVALID_LIGHT,
			ERROR_INVALID_CONTEXT,
			ERROR_UNIMPLEMENTED,
			ERROR_INVALID_API_VERSION,
			ERROR_INTERNAL_ERROR,
			ERROR_IO_ERROR,
			ERROR_UNSUPPORTED_SHADER_PARAMETER_TYPE,
			ERROR_MATERIAL_STACK_OVERFLOW,
		}

		/// <summary>
		/// GPU n is bit n.
		/// </summary>
		[Flags]
		public enum CreationFlags : uint
		{
			ENABLE_GPU0 = 1 << 0,
			ENABLE_GPU1 = 1 << 1,
			ENABLE_GPU2 = 1 << 2,
			ENABLE_GPU3 = 1 << 3,
			ENABLE_GPU4 = 1 << 4,
			ENABLE_GPU5 = 1 << 5,
			ENABLE_GPU6 = 1 << 6,
			ENABLE_GPU7 = 1 << 7,
			ENABLE_CPU = 1 << 8,
		}

		public enum ContextInfo { PARAMETER_COUNT, GPU0_NAME, GPU1_NAME, GPU2_NAME, GPU3_NAME, GPU4_NAME, GPU5_NAME, GPU6_NAME, GPU7_NAME }

		public enum ParameterInfo { NAME_STRING, TYPE, VALUE }

		public enum ParameterType : uint { FLOAT, UINT, STRING }

		public enum Aov { COLOR, BACKGROUND, OPACITY, SHADOW_CATCHER }

		public enum ComponentType : uint { UINT8, FLOAT16, FLOAT32 }

		public enum FrameBuffer { DATA }

		public enum ImageInfo { FORMAT, DESC, DATA }

		public enum ImageWrapType { REPEAT, CLAMP_ZERO, CLAMP_ONE }

		public enum Scene { ENVIRONMENT_OVERRIDE_REFRACTION, ENVIRONMENT_OVERRIDE_TRANSPARENCY }

		public enum CompositeType { ARITHMETIC, CONSTANT, FRAMEBUFFER, LERP_VALUE, NORMALIZE }

		public enum CompositeOp { MUL }

		public enum MaterialNodeType { ARITHMETIC, BLEND, BUMP_MAP, DIFFUSE, EMISSIVE, FRESNEL, FRESNEL_SCHLICK, IMAGE_TEXTURE, INPUT_LOOKUP, MICROFACET, NORMAL_MAP, REFLECTION, REFRACTION, TRANSPARENT, UV_PROJECT }

		public enum MaterialNodeOp : uint { ADD, SUB, MUL, DOT3, FLOOR, SELECT_X, SELECT_W }

		public enum MaterialNodeLookup { INVEC }

		public enum PostEffectType { GAMMA_CORRECTION, NORMALIZATION, SIMPLE_TONEMAP, TONE_MAP, WHITE_BALANCE }

		public enum ToneMappingOperator : uint { NONE, PHOTOLINEAR, REINHARD02 }

		public enum FilterType : uint { MITCHELL }

		public enum ColorSpace : uint { SRGB, ADOBE_RGB, DCIP3, REC2020 }

		public enum CameraMode { PERSPECTIVE, ORTHOGRAPHIC }

		public struct ImageFormat
		{
			public uint NumComponents;
			public uint Type;
		}

		public struct ImageDesc
		{
			public uint Width;
			public uint Height;
			public uint Depth;
			public uint RowPitch;
			public uint SlicePitch;
		}

		public struct FrameBufferDesc
		{
			public uint Width;
			public uint Height;
		}

		#endregion

		#region Objects

		/// <summary>
		/// Any object: what its setters are given is kept in Values.
		/// </summary>
		private class Entity
		{
			public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
		}

		private class ContextEntity : Entity
		{
			public readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();
			public readonly Dictionary<Aov, IntPtr> Aovs = new Dictionary<Aov, IntPtr>();
			public readonly List<IntPtr> PostEffects = new List<IntPtr>();
			public IntPtr Scene;
		}

		private class SceneEntity : Entity
		{
			public readonly HashSet<IntPtr> Shapes = new HashSet<IntPtr>();
			public readonly HashSet<IntPtr> Lights = new HashSet<IntPtr>();
		}

		private class FrameBufferEntity : Entity
		{
			public float[] Pixels;
		}

		private class ImageEntity : Entity
		{
			public ImageFormat Format;
			public ImageDesc Desc;
			public byte[] Data;
		}

		private class CompositeEntity : Entity
		{
			public CompositeType Type;
		}

		/// <summary>
		/// Names of the GPUs in slots 0 to 7; a slot without a name has no GPU. Empty unless a test fills it.
		/// </summary>
		public static string[] GpuNames { get; set; } = new string[0];

		private static readonly Dictionary<IntPtr, Entity> Objects = new Dictionary<IntPtr, Entity>();
		private static readonly List<string> Plugins = new List<string>();
		private static long _lastHandle;

		/// <summary>
		/// The zero context handle holds the global parameters ("tracing", "tracingfolder").
		/// </summary>
		private static readonly ContextEntity Globals = new ContextEntity();

		private static IntPtr Add(Entity entity)
		{
			lock (Objects)
			{
				var handle = new IntPtr(++_lastHandle);
				Objects.Add(handle, entity);
				return handle;
			}
		}

		private static T Find<T>(IntPtr handle) where T : Entity
		{
			lock (Objects)
			{
				Objects.TryGetValue(handle, out var entity);
				return entity as T;
			}
		}

		private static T Get<T>(IntPtr handle) where T : Entity
		{
			return Find<T>(handle) ?? throw new RprException(Status.ERROR_INVALID_OBJECT, $"No {typeof(T).Name} with handle {handle}");
		}

		private static ContextEntity GetContext(IntPtr context)
		{
			return context == IntPtr.Zero ? Globals : Get<ContextEntity>(context);
		}

		/// <summary>
		/// Keeps a value on the object under key; named says the key is the caller's input name, which is then traced.
		/// </summary>
		private static Status Set(IntPtr handle, string key, object value, bool named = false, [CallerMemberName] string call = null)
		{
			Trace(call, named ? new[] { handle, key, value } : new[] { handle, value });
			Get<Entity>(handle).Values[key] = value;
			return Status.SUCCESS;
		}

		private static Status Create(IntPtr context, Entity entity, out IntPtr handle, object kind = null, [CallerMemberName] string call = null)
		{
			Trace(call, kind == null ? new object[] { context } : new[] { context, kind });
			Get<ContextEntity>(context);
			handle = Add(entity);
			return Status.SUCCESS;
		}

		/// <summary>
		/// While the global "tracing" is 1, appends one line per call to trace.txt in the global "tracingfolder".
		/// </summary>
		private static void Trace(string call, params object[] args)
		{
			var tracing = Globals.Parameters.FirstOrDefault(p => p.Key == "tracing").Value;
			var folder = Globals.Parameters.FirstOrDefault(p => p.Key == "tracingfolder").Value as string;
			if (!(tracing is uint on && on == 1) || folder == null)
			{
				return;
			}

			lock (Globals)
			{
				File.AppendAllText(Path.Combine(folder, "trace.txt"), call + "(" + string.Join(", ", args.Select(Format)) + ")" + Environment.NewLine);
			}
		}

		private static string Format(object arg)
		{
			return arg is Array array ? "[" + string.Join(" ", array.Cast<object>().Select(Format)) + "]" : Convert.ToString(arg, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Answers an info query: the size always, the bytes too when data is given and size holds them.
		/// </summary>
		private static long Answer(Array source, long size, IntPtr data)
		{
			var length = Buffer.ByteLength(source);
			if (data != IntPtr.Zero)
			{
				if (size < length)
				{
					throw new RprException(Status.ERROR_INVALID_PARAMETER, $"{size} bytes given, {length} needed");
				}

				if (source is float[] floats)
				{
					Marshal.Copy(floats, 0, data, floats.Length);
				}
				else
				{
					Marshal.Copy((byte[])source, 0, data, length);
				}
			}

			return length;
		}

		private static unsafe byte[] Bytes<T>(T value) where T : unmanaged
		{
			var bytes = new byte[sizeof(T)];
			fixed (byte* pointer = bytes)
			{
				*(T*)pointer = value;
			}

			return bytes;
		}

		#endregion

		#region Context

		public static int RegisterPlugin(string path)
		{
			Trace(nameof(RegisterPlugin), path);
			// Any non-empty path is accepted and given an index without loading anything, so a
			// missing or broken plugin never yields -1 in this stub, unlike the real call, which
			// loads the library and returns -1 when loading fails.
			if (string.IsNullOrEmpty(path))
			{
				return -1;
			}

			lock (Plugins)
			{
				if (!Plugins.Contains(path))
				{
					Plugins.Add(path);
				}

				return Plugins.IndexOf(path);
			}
		}

		public static Status CreateContextUnchecked(uint apiVersion, int[] pluginIds, int pluginCount, uint flags, IntPtr properties, string cachePath, out IntPtr context)
		{
			Trace(nameof(CreateContextUnchecked), apiVersion, pluginIds, pluginCount, flags, properties, cachePath);
			return NewContext(flags, out context);
		}

		public static Status CreateContext(uint apiVersion, int[] pluginIds, int pluginCount, uint flags, IntPtr properties, string cachePath, out IntPtr context)
		{
			Trace(nameof(CreateContext), apiVersion, pluginIds, pluginCount, flags, properties, cachePath);
			// apiVersion, the plugin IDs, properties and cachePath are only traced, and only the
			// GPU bits of flags are checked, so this stub never answers ERROR_INVALID_API_VERSION,
			// which the real call gives for a mismatched version.
			var status = NewContext(flags, out context);
			if (status != Status.SUCCESS)
			{
				throw new RprException(status, "Context creation failed");
			}

			return status;
		}

		/// <summary>
		/// Fails with ERROR_UNSUPPORTED when a requested GPU slot has no name.
		/// </summary>
		private static Status NewContext(uint flags, out IntPtr context)
		{
			context = IntPtr.Zero;
			for (var slot = 0; slot < 8; slot++)
			{
				if ((flags & (1u << slot)) != 0 && GpuName(slot) == null)
				{
					return Status.ERROR_UNSUPPORTED;
				}
			}

			context = Add(new ContextEntity());
			return Status.SUCCESS;
		}

		private static string GpuName(int slot)
		{
			var names = GpuNames ?? new string[0];
			return slot < names.Length && !string.IsNullOrEmpty(names[slot]) ? names[slot] : null;
		}

		public static Status ContextSetActivePlugin(IntPtr context, int pluginId) => Set(context, "plugin", pluginId);

		public static Status ObjectDelete(ref IntPtr handle)
		{
			Trace(nameof(ObjectDelete), handle);
			if (handle == IntPtr.Zero)
			{
				return Status.SUCCESS;
			}

			lock (Objects)
			{
				if (!Objects.Remove(handle))
				{
					throw new RprException(Status.ERROR_INVALID_OBJECT, $"No object with handle {handle}");
				}
			}

			handle = IntPtr.Zero;
			return Status.SUCCESS;
		}

		public static Status ObjectSetName(IntPtr handle, string name) => Set(handle, "name", name);

		public static Status ContextSetParameter1u(IntPtr context, string name, uint value) => SetParameter(context, name, value);

		public static Status ContextSetParameter1u(IntPtr context, string name, ToneMappingOperator value) => SetParameter(context, name, (uint)value);

		public static Status ContextSetParameter1u(IntPtr context, string name, FilterType value) => SetParameter(context, name, (uint)value);

		public static Status ContextSetParameter1f(IntPtr context, string name, float value) => SetParameter(context, name, value);

		public static Status ContextSetParameterString(IntPtr context, string name, string value) => SetParameter(context, name, value);

		private static Status SetParameter(IntPtr context, string name, object value, [CallerMemberName] string call = null)
		{
			Trace(call, context, name, value);
			var parameters = GetContext(context).Parameters;
			var index = parameters.FindIndex(p => p.Key == name);
			var parameter = new KeyValuePair<string, object>(name, value);
			if (index < 0)
			{
				parameters.Add(parameter);
			}
			else
			{
				parameters[index] = parameter;
			}

			return Status.SUCCESS;
		}

		public static string ContextGetStringParameterInfo(IntPtr context, int index, ParameterInfo info) => GetParameterInfo<string>(context, index, info);

		public static uint ContextGetUintParameterInfo(IntPtr context, int index, ParameterInfo info) => GetParameterInfo<uint>(context, index, info);

		public static float ContextGetFloatParameterInfo(IntPtr context, int index, ParameterInfo info) => GetParameterInfo<float>(context, index, info);

		private static T GetParameterInfo<T>(IntPtr context, int index, ParameterInfo info, [CallerMemberName] string call = null)
		{
			Trace(call, context, index, info);
			var parameters = GetContext(context).Parameters;
			if (index < 0 || index >= parameters.Count)
			{
				throw new RprException(Status.ERROR_INVALID_PARAMETER, $"No parameter {index}");
			}

			var parameter = parameters[index];
			var type = parameter.Value is float ? ParameterType.FLOAT : parameter.Value is uint ? ParameterType.UINT : ParameterType.STRING;
			var answer = info == ParameterInfo.NAME_STRING ? parameter.Key : info == ParameterInfo.TYPE ? (uint)type : parameter.Value;
			if (answer is T result)
			{
				return result;
			}

			throw new RprException(Status.ERROR_INVALID_PARAMETER, $"Parameter {parameter.Key} {info} is not a {typeof(T).Name}");
		}

		/// <summary>
		/// PARAMETER_COUNT is written as a 64-bit count, GPUn_NAME as a zero-terminated ANSI string.
		/// </summary>
		public static Status ContextGetInfo(IntPtr context, ContextInfo info, ulong size, IntPtr data, IntPtr sizeRet)
		{
			Trace(nameof(ContextGetInfo), context, info, size, data, sizeRet);
			var entity = GetContext(context);
			// The count covers only parameters set through the ContextSetParameter calls, listed
			// in the order first set; the real context lists all of its parameters, set or not,
			// with their defaults.
			var bytes = info == ContextInfo.PARAMETER_COUNT
				? BitConverter.GetBytes((long)entity.Parameters.Count)
				: Encoding.Default.GetBytes(GpuName(info - ContextInfo.GPU0_NAME) + "\0");
			var needed = Answer(bytes, (long)size, data);
			if (sizeRet != IntPtr.Zero)
			{
				Marshal.WriteInt64(sizeRet, needed);
			}

			return Status.SUCCESS;
		}

		/// <summary>
		/// Adds one sample to every bound AOV buffer, the same value on every pixel, with alpha counting the samples:
		/// COLOR the lights' radiant power plus each environment light's intensity scale times its image's mean
		/// colour, OPACITY 1 when a shape is attached, BACKGROUND the background image's mean colour, SHADOW_CATCHER 0.
		/// </summary>
		public static Status ContextRender(IntPtr context)
		{
			Trace(nameof(ContextRender), context);
			var entity = Get<ContextEntity>(context);
			var scene = Find<SceneEntity>(entity.Scene);
			var samples = new Dictionary<Aov, float[]>
			{
				{ Aov.COLOR, new float[3] },
				{ Aov.OPACITY, new float[3] },
				{ Aov.BACKGROUND, new float[3] },
				{ Aov.SHADOW_CATCHER, new float[3] },
			};

			if (scene != null)
			{
				foreach (var light in scene.Lights.Select(Find<Entity>).Where(l => l != null))
				{
					if (light.Values.TryGetValue("power", out var power))
					{
						AddColor(samples[Aov.COLOR], (float[])power, 1);
					}

					if (light.Values.TryGetValue("image", out var image))
					{
						var scale = light.Values.TryGetValue("scale", out var value) ? (float)value : 1;
						AddColor(samples[Aov.COLOR], MeanColor((IntPtr)image), scale);
					}
				}

				if (scene.Shapes.Any(s => Find<Entity>(s) != null))
				{
					AddColor(samples[Aov.OPACITY], new float[] { 1, 1, 1 }, 1);
				}

				if (scene.Values.TryGetValue("background", out var background))
				{
					AddColor(samples[Aov.BACKGROUND], MeanColor((IntPtr)background), 1);
				}
			}

			foreach (var aov in entity.Aovs)
			{
				var frameBuffer = Find<FrameBufferEntity>(aov.Value);
				if (frameBuffer == null)
				{
					continue;
				}

				var sample = samples[aov.Key];
				var pixels = frameBuffer.Pixels;
				for (var i = 0; i < pixels.Length; i += 4)
				{
					pixels[i] += sample[0];
					pixels[i + 1] += sample[1];
					pixels[i + 2] += sample[2];
					pixels[i + 3] += 1;
				}
			}

			return Status.SUCCESS;
		}

		private static void AddColor(float[] sum, float[] color, float scale)
		{
			for (var c = 0; c < 3; c++)
			{
				sum[c] += color[c] * scale;
			}
		}

		/// <summary>
		/// Mean RGB of an image (UINT8 read as 0..1); black for a missing image or a FLOAT16 one.
		/// </summary>
		private static float[] MeanColor(IntPtr handle)
		{
			var mean = new float[3];
			var image = Find<ImageEntity>(handle);
			var components = (int)(image?.Format.NumComponents ?? 0);
			var pixelCount = components == 0 ? 0 : image.Data.Length / ComponentSize(image.Format.Type) / components;
			for (var pixel = 0; pixel < pixelCount; pixel++)
			{
				for (var c = 0; c < 3; c++)
				{
					var index = pixel * components + Math.Min(c, components - 1);
					switch ((ComponentType)image.Format.Type)
					{
						case ComponentType.UINT8:
							mean[c] += image.Data[index] / 255f / pixelCount;
							break;
						case ComponentType.FLOAT32:
							mean[c] += BitConverter.ToSingle(image.Data, index * 4) / pixelCount;
							break;
					}
				}
			}

			return mean;
		}

		#endregion

		#region Scene and camera

		public static Status ContextCreateScene(IntPtr context, out IntPtr scene)
		{
			Create(context, new SceneEntity(), out scene);
			Get<ContextEntity>(context).Scene = scene;
			return Status.SUCCESS;
		}

		public static Status SceneAttachShape(IntPtr scene, IntPtr shape)
		{
			Trace(nameof(SceneAttachShape), scene, shape);
			Get<SceneEntity>(scene).Shapes.Add(shape);
			return Status.SUCCESS;
		}

		public static Status SceneDetachShape(IntPtr scene, IntPtr shape)
		{
			Trace(nameof(SceneDetachShape), scene, shape);
			Get<SceneEntity>(scene).Shapes.Remove(shape);
			return Status.SUCCESS;
		}

		public static void SceneAttachLight(IntPtr scene, IntPtr light)
		{
			Trace(nameof(SceneAttachLight), scene, light);
			Get<SceneEntity>(scene).Lights.Add(light);
		}

		public static Status SceneDetachLight(IntPtr scene, IntPtr light)
		{
			Trace(nameof(SceneDetachLight), scene, light);
			Get<SceneEntity>(scene).Lights.Remove(light);
			return Status.SUCCESS;
		}

		public static Status SceneSetCamera(IntPtr scene, IntPtr camera) => Set(scene, "camera", camera);

		public static Status SceneSetBackgroundImage(IntPtr scene, IntPtr image) => Set(scene, "background", image);

		public static Status SceneGetBackgroundImage(IntPtr scene, out IntPtr image)
		{
			Trace(nameof(SceneGetBackgroundImage), scene);
			image = Get<SceneEntity>(scene).Values.TryGetValue("background", out var value) ? (IntPtr)value : IntPtr.Zero;
			return Status.SUCCESS;
		}

		public static Status SceneSetEnvironmentOverride(IntPtr scene, Scene overrideType, IntPtr light) => Set(scene, overrideType.ToString(), light, true);

		public static Status ContextCreateCamera(IntPtr context, out IntPtr camera) => Create(context, new Entity(), out camera);

		public static Status CameraSetMode(IntPtr camera, CameraMode mode) => Set(camera, "mode", mode);

		public static Status CameraLookAt(IntPtr camera, float posX, float posY, float posZ, float atX, float atY, float atZ, float upX, float upY, float upZ)
			=> Set(camera, "lookat", new[] { posX, posY, posZ, atX, atY, atZ, upX, upY, upZ });

		public static Status CameraSetSensorSize(IntPtr camera, float width, float height) => Set(camera, "sensorsize", new[] { width, height });

		public static Status CameraSetOrthoWidth(IntPtr camera, float width) => Set(camera, "orthowidth", width);

		public static Status CameraSetFocusDistance(IntPtr camera, float distance) => Set(camera, "focusdistance", distance);

		#endregion

		#region Frame buffers and composites

		/// <summary>
		/// Always RGBA float32, whatever the format says.
		/// </summary>
		public static Status ContextCreateFrameBuffer(IntPtr context, ImageFormat format, ref FrameBufferDesc desc, out IntPtr frameBuffer)
			=> Create(context, new FrameBufferEntity { Pixels = new float[desc.Width * desc.Height * 4] }, out frameBuffer, new[] { desc.Width, desc.Height });

		public static Status ContextSetAOV(IntPtr context, Aov aov, IntPtr frameBuffer)
		{
			Trace(nameof(ContextSetAOV), context, aov, frameBuffer);
			Get<ContextEntity>(context).Aovs[aov] = frameBuffer;
			return Status.SUCCESS;
		}

		public static Status FrameBufferClear(IntPtr frameBuffer)
		{
			Trace(nameof(FrameBufferClear), frameBuffer);
			var pixels = Get<FrameBufferEntity>(frameBuffer).Pixels;
			Array.Clear(pixels, 0, pixels.Length);
			return Status.SUCCESS;
		}

		public static Status FrameBufferGetInfo(IntPtr frameBuffer, FrameBuffer info, long size, IntPtr data, out long sizeRet)
		{
			Trace(nameof(FrameBufferGetInfo), frameBuffer, info, size, data);
			sizeRet = Answer(Get<FrameBufferEntity>(frameBuffer).Pixels, size, data);
			return Status.SUCCESS;
		}

		/// <summary>
		/// Writes the source divided by its sample count (its alpha) into the destination.
		/// </summary>
		public static Status ContextResolveFrameBuffer(IntPtr context, IntPtr source, IntPtr destination, bool normalizeOnly)
		{
			Trace(nameof(ContextResolveFrameBuffer), context, source, destination, normalizeOnly);
			Get<ContextEntity>(context);
			var from = Get<FrameBufferEntity>(source).Pixels;
			var to = Get<FrameBufferEntity>(destination).Pixels;
			// normalizeOnly is ignored and no attached post effect is applied, so values read back
			// here are never tone mapped or gamma corrected, unlike the real resolve, which runs
			// the context's post effects when normalizeOnly is false.
			Normalize(from, to);
			return Status.SUCCESS;
		}

		private static void Normalize(float[] from, float[] to)
		{
			for (var i = 0; i + 3 < Math.Min(from.Length, to.Length); i += 4)
			{
				var samples = from[i + 3];
				for (var c = 0; c < 4; c++)
				{
					to[i + c] = samples > 0 ? from[i + c] / samples : 0;
				}
			}
		}

		public static Status ContextCreateComposite(IntPtr context, CompositeType type, out IntPtr composite)
			=> Create(context, new CompositeEntity { Type = type }, out composite, type);

		public static Status CompositeSetInputC(IntPtr composite, string input, IntPtr inputComposite) => Set(composite, input, inputComposite, true);

		public static Status CompositeSetInputFb(IntPtr composite, string input, IntPtr frameBuffer) => Set(composite, input, frameBuffer, true);

		public static Status CompositeSetInput4f(IntPtr composite, string input, float x, float y, float z, float w) => Set(composite, input, new[] { x, y, z, w }, true);

		public static Status CompositeSetInputOp(IntPtr composite, string input, CompositeOp op) => Set(composite, input, op, true);

		public static Status CompositeCompute(IntPtr composite, IntPtr frameBuffer)
		{
			Trace(nameof(CompositeCompute), composite, frameBuffer);
			var pixels = Get<FrameBufferEntity>(frameBuffer).Pixels;
			var result = Evaluate(composite, pixels.Length);
			Array.Copy(result, pixels, pixels.Length);
			return Status.SUCCESS;
		}

		/// <summary>
		/// Evaluates a composite node per pixel into length RGBA floats.
		/// </summary>
		private static float[] Evaluate(IntPtr handle, int length)
		{
			var composite = Get<CompositeEntity>(handle);
			var result = new float[length];
			switch (composite.Type)
			{
				case CompositeType.FRAMEBUFFER:
					var source = Get<FrameBufferEntity>(Input<IntPtr>(composite, "framebuffer.input")).Pixels;
					Array.Copy(source, result, Math.Min(length, source.Length));
					break;
				case CompositeType.CONSTANT:
					var value = Input<float[]>(composite, "constant.input");
					for (var i = 0; i < length; i++)
					{
						result[i] = value[i % 4];
					}
					break;
				case CompositeType.NORMALIZE:
					Normalize(Evaluate(Input<IntPtr>(composite, "normalize.color"), length), result);
					break;
				case CompositeType.LERP_VALUE:
					var from = Evaluate(Input<IntPtr>(composite, "lerp.color0"), length);
					var to = Evaluate(Input<IntPtr>(composite, "lerp.color1"), length);
					var weight = Evaluate(Input<IntPtr>(composite, "lerp.weight"), length);
					for (var i = 0; i < length; i++)
					{
						result[i] = from[i] + (to[i] - from[i]) * weight[i];
					}
					break;
				case CompositeType.ARITHMETIC:
					// MUL is the only operator there is.
					Input<CompositeOp>(composite, "arithmetic.op");
					var left = Evaluate(Input<IntPtr>(composite, "arithmetic.color0"), length);
					var right = Evaluate(Input<IntPtr>(composite, "arithmetic.color1"), length);
					for (var i = 0; i < length; i++)
					{
						result[i] = left[i] * right[i];
					}
					break;
			}

			return result;
		}

		private static T Input<T>(Entity entity, string input)
		{
			if (entity.Values.TryGetValue(input, out var value) && value is T result)
			{
				return result;
			}

			throw new RprException(Status.ERROR_INVALID_PARAMETER, $"Composite input {input} is not set");
		}

		#endregion

		#region Images

		private static int ComponentSize(uint type)
		{
			switch ((ComponentType)type)
			{
				case ComponentType.UINT8:
					return 1;
				case ComponentType.FLOAT16:
					return 2;
				case ComponentType.FLOAT32:
					return 4;
				default:
					throw new RprException(Status.ERROR_UNSUPPORTED_IMAGE_FORMAT, $"Component type {type}");
			}
		}

		/// <summary>
		/// Copies the pixels, tightly packed rows of NumComponents components each.
		/// </summary>
		public static Status ContextCreateImage(IntPtr context, ImageFormat format, ref ImageDesc desc, IntPtr data, out IntPtr image)
		{
			var bytes = new byte[desc.Width * desc.Height * format.NumComponents * ComponentSize(format.Type)];
			if (data != IntPtr.Zero)
			{
				Marshal.Copy(data, bytes, 0, bytes.Length);
			}

			return Create(context, new ImageEntity { Format = format, Desc = desc, Data = bytes }, out image, new[] { format.NumComponents, format.Type, desc.Width, desc.Height });
		}

		/// <summary>
		/// Reads a PNG, JPEG or BMP into UINT8 RGBA; the status is returned, not thrown.
		/// </summary>
		public static Status ContextCreateImageFromFile(IntPtr context, string path, out IntPtr image)
		{
			Trace(nameof(ContextCreateImageFromFile), context, path);
			image = IntPtr.Zero;
			if (Find<ContextEntity>(context) == null)
			{
				return Status.ERROR_INVALID_OBJECT;
			}

			var entity = new ImageEntity();
			try
			{
				// Only formats System.Drawing can decode load here; the high dynamic range files
				// the real library also reads, such as HDR or EXR, give ERROR_IO_ERROR in this
				// stub.
				using (var stream = File.OpenRead(path))
				using (var bitmap = new Bitmap(stream))
				{
					var width = bitmap.Width;
					var height = bitmap.Height;
					var bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
					entity.Data = new byte[width * height * 4];
					for (var y = 0; y < height; y++)
					{
						Marshal.Copy(bits.Scan0 + y * bits.Stride, entity.Data, y * width * 4, width * 4);
					}

					bitmap.UnlockBits(bits);
					entity.Format = new ImageFormat { NumComponents = 4, Type = (uint)ComponentType.UINT8 };
					entity.Desc = new ImageDesc { Width = (uint)width, Height = (uint)height, RowPitch = (uint)width * 4 };
				}
			}
			catch (Exception)
			{
				return Status.ERROR_IO_ERROR;
			}

			// The bitmap's bytes are blue, green, red, alpha.
			for (var i = 0; i < entity.Data.Length; i += 4)
			{
				var blue = entity.Data[i];
				entity.Data[i] = entity.Data[i + 2];
				entity.Data[i + 2] = blue;
			}

			image = Add(entity);
			return Status.SUCCESS;
		}

		public static Status ImageSetWrap(IntPtr image, ImageWrapType wrap) => Set(image, "wrap", wrap);

		public static Status ImageGetInfo(IntPtr image, ImageInfo info, long size, IntPtr data, out long sizeRet)
		{
			Trace(nameof(ImageGetInfo), image, info, size, data);
			var entity = Get<ImageEntity>(image);
			var answer = info == ImageInfo.FORMAT ? Bytes(entity.Format) : info == ImageInfo.DESC ? Bytes(entity.Desc) : entity.Data;
			sizeRet = Answer(answer, size, data);
			return Status.SUCCESS;
		}

		#endregion

		#region Lights

		public static Status ContextCreateEnvironmentLight(IntPtr context, out IntPtr light) => Create(context, new Entity(), out light);

		public static Status ContextCreateDirectionalLight(IntPtr context, out IntPtr light) => Create(context, new Entity(), out light);

		public static Status ContextCreatePointLight(IntPtr context, out IntPtr light) => Create(context, new Entity(), out light);

		public static Status ContextCreateSpotLight(IntPtr context, out IntPtr light) => Create(context, new Entity(), out light);

		public static Status EnvironmentLightSetImage(IntPtr light, IntPtr image) => Set(light, "image", image);

		public static Status EnvironmentLightSetIntensityScale(IntPtr light, float scale) => Set(light, "scale", scale);

		public static Status LightSetTransform(IntPtr light, bool transpose, float[] transform) => Set(light, "transform", new object[] { transpose, transform });

		public static Status DirectionalLightSetRadiantPower3f(IntPtr light, float r, float g, float b) => Set(light, "power", new[] { r, g, b });

		public static Status DirectionalLightSetShadowSoftness(IntPtr light, float softness) => Set(light, "softness", softness);

		public static Status PointLightSetRadiantPower3f(IntPtr light, float r, float g, float b) => Set(light, "power", new[] { r, g, b });

		public static Status SpotLightSetRadiantPower3f(IntPtr light, float r, float g, float b) => Set(light, "power", new[] { r, g, b });

		public static Status SpotLightSetConeShape(IntPtr light, float innerAngle, float outerAngle) => Set(light, "cone", new[] { innerAngle, outerAngle });

		#endregion

		#region Materials and post effects

		public static Status ContextCreateMaterialSystem(IntPtr context, uint type, out IntPtr materialSystem) => Create(context, new Entity(), out materialSystem, type);

		public static Status MaterialSystemCreateNode(IntPtr materialSystem, MaterialNodeType type, out IntPtr node)
		{
			Trace(nameof(MaterialSystemCreateNode), materialSystem, type);
			Get<Entity>(materialSystem);
			node = Add(new Entity { Values = { ["type"] = type } });
			return Status.SUCCESS;
		}

		public static Status MaterialNodeSetInputN(IntPtr node, string input, IntPtr inputNode) => Set(node, input, inputNode, true);

		public static Status MaterialNodeSetInputF(IntPtr node, string input, float x, float y, float z, float w) => Set(node, input, new[] { x, y, z, w }, true);

		public static Status MaterialNodeSetInputU(IntPtr node, string input, uint value) => Set(node, input, value, true);

		public static Status MaterialNodeSetInputU(IntPtr node, string input, MaterialNodeOp value) => Set(node, input, value, true);

		public static Status MaterialNodeSetInputU(IntPtr node, string input, MaterialNodeLookup value) => Set(node, input, value, true);

		public static Status MaterialNodeSetInputImageData(IntPtr node, string input, IntPtr image) => Set(node, input, image, true);

		public static Status ContextCreatePostEffect(IntPtr context, PostEffectType type, out IntPtr postEffect) => Create(context, new Entity(), out postEffect, type);

		public static Status ContextAttachPostEffect(IntPtr context, IntPtr postEffect)
		{
			Trace(nameof(ContextAttachPostEffect), context, postEffect);
			var effects = Get<ContextEntity>(context).PostEffects;
			Get<Entity>(postEffect);
			if (!effects.Contains(postEffect))
			{
				effects.Add(postEffect);
			}

			return Status.SUCCESS;
		}

		public static Status ContextDetachPostEffect(IntPtr context, IntPtr postEffect)
		{
			Trace(nameof(ContextDetachPostEffect), context, postEffect);
			Get<ContextEntity>(context).PostEffects.Remove(postEffect);
			return Status.SUCCESS;
		}

		public static Status PostEffectSetParameter1f(IntPtr postEffect, string name, float value) => Set(postEffect, name, value, true);

		public static Status PostEffectSetParameter1u(IntPtr postEffect, string name, ColorSpace value) => Set(postEffect, name, value, true);

		#endregion

		#region Shapes

		/// <summary>
		/// Keeps the counts only; the geometry is not evaluated.
		/// </summary>
		public static unsafe Status ContextCreateMesh(IntPtr context,
			float* vertices, long numVertices, int vertexStride,
			float* normals, long numNormals, int normalStride,
			float* texcoords, long numTexcoords, int texcoordStride,
			int[] vertexIndices, int vertexIndexStride,
			int[] normalIndices, int normalIndexStride,
			int[] texcoordIndices, int texcoordIndexStride,
			int[] numFaceVertices, long numFaces, out IntPtr mesh)
		{
			var counts = new[] { numVertices, normals == null ? 0 : numNormals, texcoords == null ? 0 : numTexcoords, numFaces };
			return Create(context, new Entity { Values = { ["counts"] = counts } }, out mesh, counts);
		}

		public static Status ShapeSetTransform(IntPtr shape, bool transpose, float[] transform) => Set(shape, "transform", new object[] { transpose, transform });

		public static Status ShapeSetMaterial(IntPtr shape, IntPtr material) => Set(shape, "material", material);

		public static Status ShapeSetShadow(IntPtr shape, bool castShadow) => Set(shape, "shadow", castShadow);

		public static Status ShapeSetShadowCatcher(IntPtr shape, bool shadowCatcher) => Set(shape, "shadowcatcher", shadowCatcher);

		public static Status ShapeSetVisibility(IntPtr shape, bool visible) => Set(shape, "visibility", visible);

		public static Status ShapeSetVisibilityPrimaryOnly(IntPtr shape, bool visible) => Set(shape, "visibilityprimaryonly", visible);

		public static Status ShapeSetVisibilityInSpecular(IntPtr shape, bool visible) => Set(shape, "visibilityinspecular", visible);

		public static Status ShapeSetObjectGroupID(IntPtr shape, uint id) => Set(shape, "objectgroupid", id);

		#endregion
	}
}
