using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.FrameBuffers;
using FireRender.Types;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using Color = FireRender.Types.Maths.Color;

namespace FireRender.Example
{
	/// <summary>
	/// Plays the CAD add-in's part: it builds a small scene by publishing the add-in's messages,
	/// renders it to a pass limit while its main thread runs a Dispatcher (as the add-in's UI
	/// thread does, so the engine's DispatcherTimer ticks), then writes the output composite as a
	/// PNG, exports the scene and prints what it read.
	/// Usage: FireRender.Example.exe OUTPUT_FOLDER [PASSES]
	/// </summary>
	public class Program : IEventHandler<IterationComplete>, IEventHandler<RenderComplete>, IEventHandler<RenderError>
	{
		private const string OutputName = "output";

		private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
		private readonly DispatcherFrame _frame = new DispatcherFrame();
		private IterationComplete _last;
		private string _error;

		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("Usage: FireRender.Example.exe OUTPUT_FOLDER [PASSES]");
				return 2;
			}

			var passes = args.Length > 1 ? uint.Parse(args[1]) : 10u;
			return new Program().Run(Path.GetFullPath(args[0]), passes);
		}

		private int Run(string folder, uint passes)
		{
			Directory.CreateDirectory(folder);

			var events = new EventAggregator();
			events.Subscribe(this);
			var renderer = new RprRenderer(events);
			renderer.Initialize();

			try
			{
				// The output composite reads these AOVs; the floor sets its shadow intensity.
				renderer.AddAovFrameBuffer(Rpr.Aov.BACKGROUND, false);
				renderer.AddAovFrameBuffer(Rpr.Aov.OPACITY, false);
				renderer.AddAovFrameBuffer(Rpr.Aov.SHADOW_CATCHER, false);
				var output = new RprOutputFrameBuffer(renderer.Context);
				renderer.AddCompositeFrameBuffer(OutputName, output);
				renderer.Systems.Floor.SetFrameBuffer(output);

				PublishScene(events, renderer, passes);

				renderer.Start();
				Console.WriteLine($"Rendering {passes} passes...");
				Dispatcher.PushFrame(_frame);

				if (_error != null)
				{
					Console.Error.WriteLine("Render error: " + _error);
					return 1;
				}

				Console.WriteLine($"Render complete: {_last?.Iteration} iterations, progress {_last?.Progress:0.##}");

				var png = Path.Combine(folder, "render.png");
				renderer.Systems.FrameBuffers.Acquire(access => WritePng(access.GetCompositeData32(OutputName), png));

				var scene = Path.Combine(folder, "scene.rprs");
				renderer.Context.ExportScene(scene);
				Console.WriteLine($"Exported scene: {scene} ({new FileInfo(scene).Length} bytes)");
				return 0;
			}
			finally
			{
				renderer.Terminate(5000);
				renderer.Dispose();
			}
		}

		/// <summary>
		/// Settings, lights, the view, two meshes, the background and the floor, as the add-in
		/// sends them.
		/// </summary>
		private static void PublishScene(IEventAggregator events, RprRenderer renderer, uint passes)
		{
			var settings = new SceneSettingsData();
			settings.Resolution.Width = 320;
			settings.Resolution.Height = 240;
			settings.Quality.RenderQuality = RenderQuality.Medium;
			settings.Quality.AASamples = QualitySettingsData.DefaultAASamples[(int)RenderQuality.Medium];
			settings.Quality.MaxRayBounces = QualitySettingsData.DefaultMaxRayBounces[(int)RenderQuality.Medium];
			settings.RenderCompletion.Behavior = CompletionType.PassLimit;
			settings.RenderCompletion.PassLimit.LimitCount = passes;
			events.Publish(new SceneSettingsChanged(settings));

			events.Publish(new LightsChanged(new[]
			{
				new LightData { Type = LightTypes.Point, Name = "key", Intensity = 100, Color = new Color(1, 0.9f, 0.8f, 1), Position = new Vector3(2, 3, 2) },
				new LightData { Type = LightTypes.Environment, Name = "fill", Intensity = 0.05f, Color = new Color(0.8f, 0.9f, 1, 1), Direction = new Vector3(-1, -1, -1).Normalized, IsViewIndependent = true },
			}));

			var eye = new Vector3(0, 1.5, 4);
			var direction = new Vector3(0, -0.3, -1);
			renderer.Systems.Cameras.ViewCamera.SetData(new ViewData
			{
				Position = eye,
				Direction = direction,
				UpDirection = Vector3.YAxis,
				// World to view: the inverse of the camera's own placement.
				Orientation = new Matrix(Matrix.LookAt(-direction, eye)).Inverse(),
				IsPerspective = true,
				SensorSizeWidth = 36,
				SensorSizeHeight = 24,
				FocalDistance = 4,
			});

			// One material built from its data, one named after a material of the template.
			var white = new ColorData(1f, 1f, 1f, 1f);
			var plastic = new MaterialData("1", "Red plastic", "plastic", "plastic.p2m", new ColorData(0.8f, 0.1f, 0.1f, 1f), colorSpecular: white,
				diffuse: 1, specular: 1, reflection: 0.2f, reflectiveRoughness: 0.3f, indexOfRefraction: 1.5f);
			var glossy = new MaterialData("2", "Blue glossy", "Glossy", colorDiffuse: new ColorData(0.1f, 0.3f, 0.8f, 1f), colorSpecular: white,
				specular: 1, reflection: 0.3f, reflectiveRoughness: 0.2f);
			renderer.Systems.Model.AddMeshData(Square(1, "base", 0.5f, 1, plastic));
			renderer.Systems.Model.AddMeshData(Square(2, "lid", 1, 0.5f, glossy));

			// A colour background, 0x00BBGGRR, with the default sky environment.
			events.Publish(new BackgroundDataChanged(new BackgroundData { Type = BackgroundTypes.Color, TopGradientColor = 0xCC6633 }));

			var floor = new FloorData { Normal = Vector3.YAxis, NormalOrigin = new Vector3(0, 0, 0), Basis = Matrix.Identity, FloorWidth = 10, FloorDepth = 10 };
			events.Publish(new EnvironmentChanged(floor, new[]
			{
				Square(100, "floor", 0, 5, null, isFloorShadow: true),
				Square(101, "floor", 0, 5, null, isFloorReflection: true),
			}));
		}

		/// <summary>
		/// A horizontal square of two triangles at height y, facing up.
		/// </summary>
		private static MeshData Square(int id, string group, float y, float half, MaterialData? material, bool isFloorShadow = false, bool isFloorReflection = false)
		{
			var vertices = new[] { -half, y, -half, -half, y, half, half, y, half, -half, y, -half, half, y, half, half, y, -half };
			var normals = new float[vertices.Length];
			for (var i = 1; i < normals.Length; i += 3)
			{
				normals[i] = 1;
			}

			return new MeshData(id, groupId: group, name: group + id, vertices: vertices, normals: normals, material: material,
				isFloorShadow: isFloorShadow, isFloorReflection: isFloorReflection);
		}

		/// <summary>
		/// The 32-bit pixels are blue, green, red, alpha: the memory order of a 32bpp ARGB bitmap.
		/// </summary>
		private static void WritePng(RprFrameBufferData32 data, string path)
		{
			if (!data.IsValid)
			{
				throw new InvalidOperationException("The output composite holds no pixels");
			}

			using (var bitmap = new Bitmap(data.Width, data.Height, PixelFormat.Format32bppArgb))
			{
				var bits = bitmap.LockBits(new Rectangle(0, 0, data.Width, data.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
				for (var row = 0; row < data.Height; row++)
				{
					Marshal.Copy(data.Pixels, row * data.Width * 4, bits.Scan0 + row * bits.Stride, data.Width * 4);
				}
				bitmap.UnlockBits(bits);
				bitmap.Save(path, ImageFormat.Png);
			}

			Console.WriteLine($"Output frame: {data.Width} x {data.Height}, scale {data.Scale}");
			foreach (var (x, y) in new[] { (0, 0), (data.Width / 2, data.Height / 2), (data.Width - 1, data.Height - 1) })
			{
				var i = (y * data.Width + x) * 4;
				Console.WriteLine($"  pixel ({x}, {y}): R {data.Pixels[i + 2]} G {data.Pixels[i + 1]} B {data.Pixels[i]} A {data.Pixels[i + 3]}");
			}
			Console.WriteLine($"Wrote {path} ({new FileInfo(path).Length} bytes)");
		}

		public void Handle(IterationComplete message) => _last = message;

		public void Handle(RenderComplete message) => StopDispatcher();

		public void Handle(RenderError message)
		{
			_error = message.Name;
			StopDispatcher();
		}

		/// <summary>
		/// Ends the frame from the render thread by a call queued on the main thread.
		/// </summary>
		private void StopDispatcher() => _dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => _frame.Continue = false));
	}
}
