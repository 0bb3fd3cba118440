using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using FireRender.Types.Patterns;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// What the engine hands the renderer, read the way a caller reads it: pixels through
    /// Acquire, context parameters through the renderer's queries and calls through its trace.
    /// </summary>
    internal static class EngineProbe
    {
        /// <summary>
        /// Stops the finished render, makes the change, then renders two fresh passes.
        /// </summary>
        public static void Render(RendererHarness harness, Action change = null, SceneSettingsData settings = null)
        {
            harness.Renderer.Stop();
            harness.ClearReceived();
            change?.Invoke();
            settings = settings ?? new SceneSettingsData();
            settings.RenderCompletion.Behavior = CompletionType.PassLimit;
            settings.RenderCompletion.PassLimit.LimitCount = 2;
            harness.Publish(new SceneSettingsChanged(settings));
            harness.Renderer.Restart();
            harness.Renderer.Start();
            Assert.True(harness.WaitFor<RenderComplete>(), "no RenderComplete");
        }

        public static Color Pixel(RendererHarness harness, Rpr.Aov aov)
        {
            var color = default(Color);
            harness.Systems.FrameBuffers.Acquire(access =>
            {
                using (var data = access.GetAovData128(aov))
                {
                    color = data.GetColor(0, 0);
                }
            });
            return color;
        }

        public static void AssertRgb(float r, float g, float b, Color actual, float tolerance = 1e-4f)
        {
            Assert.Equal(new[] { r, g, b }, new[] { actual.R, actual.G, actual.B }, new Near(tolerance));
        }

        /// <summary>
        /// Width and height of the COLOR buffer and the number of floats read from it (0 before a
        /// resolve).
        /// </summary>
        public static (int, int, int) ColorSize(RendererHarness harness)
        {
            var size = (0, 0, 0);
            harness.Systems.FrameBuffers.Acquire(access =>
            {
                var data = access.GetAovData128(Rpr.Aov.COLOR);
                size = (data.Width, data.Height, data.Pixels?.Length ?? 0);
            });
            return size;
        }

        /// <summary>
        /// The values the renderer holds for the named context parameters (null when not set).
        /// </summary>
        public static object[] Parameters(IntPtr context, params string[] names)
        {
            var count = Marshal.AllocHGlobal(8);
            try
            {
                Rpr.ContextGetInfo(context, Rpr.ContextInfo.PARAMETER_COUNT, 8, count, IntPtr.Zero);
                var values = new object[names.Length];
                for (var i = 0; i < Marshal.ReadInt64(count); i++)
                {
                    var index = Array.IndexOf(names, Rpr.ContextGetStringParameterInfo(context, i, Rpr.ParameterInfo.NAME_STRING));
                    if (index >= 0)
                    {
                        var type = (Rpr.ParameterType)Rpr.ContextGetUintParameterInfo(context, i, Rpr.ParameterInfo.TYPE);
                        values[index] = type == Rpr.ParameterType.FLOAT ? Rpr.ContextGetFloatParameterInfo(context, i, Rpr.ParameterInfo.VALUE)
                            : type == Rpr.ParameterType.UINT ? (object)Rpr.ContextGetUintParameterInfo(context, i, Rpr.ParameterInfo.VALUE)
                            : Rpr.ContextGetStringParameterInfo(context, i, Rpr.ParameterInfo.VALUE);
                    }
                }
                return values;
            }
            finally
            {
                Marshal.FreeHGlobal(count);
            }
        }

        /// <summary>
        /// Turns the renderer's tracing on into a fresh folder, and off again when disposed.
        /// </summary>
        public sealed class Trace : IDisposable
        {
            public string Folder { get; } = Path.Combine(Path.GetTempPath(), "trace-" + Guid.NewGuid().ToString("N"));

            public string FilePath => Path.Combine(Folder, "trace.txt");

            public Trace()
            {
                RprContext.SetTracePath(Folder);
            }

            public string[] Lines() => File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];

            /// <summary>
            /// Each traced call of that name: its first argument (a handle) and the numbers of its
            /// last bracketed list, or else its last number.
            /// </summary>
            public List<KeyValuePair<string, float[]>> Calls(string name)
            {
                return Lines().Where(l => l.StartsWith(name + "(")).Select(l =>
                {
                    var args = l.Substring(name.Length + 1);
                    var open = args.LastIndexOf('[');
                    var list = open < 0 ? args.Substring(args.LastIndexOf(' ') + 1).TrimEnd(')') : args.Substring(open + 1, args.IndexOf(']', open) - open - 1);
                    var numbers = list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    return new KeyValuePair<string, float[]>(args.Split(',')[0], numbers);
                }).ToList();
            }

            public void Dispose()
            {
                RprContext.SetTracePath(null);
                Directory.Delete(Folder, true);
            }
        }

        public class Near : IEqualityComparer<float>
        {
            private readonly float _tolerance;

            public Near(float tolerance = 1e-4f)
            {
                _tolerance = tolerance;
            }

            public bool Equals(float a, float b) => Math.Abs(a - b) <= _tolerance;

            public int GetHashCode(float value) => 0;
        }
    }

    /// <summary>
    /// Meshes and images for the model, material and decal tests.
    /// </summary>
    internal static class Mesh
    {
        /// <summary>
        /// An unindexed list of triangles in the z = 0 plane, facing +z.
        /// </summary>
        public static MeshData Triangles(int id, string group, string name, int count, MaterialData? material, Matrix transform = null, uint rprId = 0, float[] uv = null)
        {
            var vertices = Enumerable.Range(0, count * 9).Select(i => i % 3 == 2 ? 0f : i % 9 == 3 || i % 9 == 7 ? 1f : 0f).ToArray();
            var normals = Enumerable.Range(0, count * 9).Select(i => i % 3 == 2 ? 1f : 0f).ToArray();
            return new MeshData(id, rprId, group, name: name, vertices: vertices, normals: normals, uV: uv, material: material, transform: transform);
        }

        /// <summary>
        /// Writes a one-colour PNG of the given size and returns its path.
        /// </summary>
        public static string Png(string folder, int width, System.Drawing.Color color)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"image{width}.png");
            using (var bitmap = new System.Drawing.Bitmap(width, 1))
            {
                for (var x = 0; x < width; x++)
                {
                    bitmap.SetPixel(x, 0, color);
                }
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }
    }

    /// <summary>
    /// What the renderer received, read from its trace: node types (the trace lists node creations
    /// and the engine's Shaders list their handles, both in creation order), node inputs, object
    /// names and the last value of any call on an object.
    /// </summary>
    internal sealed class NodeGraph
    {
        private readonly string[] _lines;
        private readonly Dictionary<string, string> _types = new Dictionary<string, string>();

        public NodeGraph(EngineProbe.Trace trace)
        {
            _lines = trace.Lines();
            var types = Args("MaterialSystemCreateNode(", 2).Select(a => a[1]).ToList();
            var handles = Singleton<FireRender.LANLETRA.RenderEngine.Engine>.Instance.Shaders.Select(h => h.ToInt64()).OrderBy(h => h).ToList();
            handles = handles.Skip(handles.Count - types.Count).ToList();
            for (var i = 0; i < types.Count; i++)
            {
                _types[handles[i].ToString(CultureInfo.InvariantCulture)] = types[i];
            }
        }

        /// <summary>
        /// The arguments of each traced call whose name starts with prefix, split into count parts.
        /// </summary>
        public IEnumerable<string[]> Args(string prefix, int count)
        {
            return _lines.Where(l => l.StartsWith(prefix)).Select(l =>
            {
                var open = l.IndexOf('(') + 1;
                return l.Substring(open, l.Length - open - 1).Split(new[] { ", " }, count, StringSplitOptions.None);
            });
        }

        /// <summary>
        /// The last value passed to a call on an object, or null.
        /// </summary>
        public string Last(string call, string handle) => Args(call + "(", 2).LastOrDefault(a => a[0] == handle)?[1];

        public string Type(string node) => node != null && _types.TryGetValue(node, out var type) ? type : null;

        public IEnumerable<string> Nodes(string type) => _types.Where(t => t.Value == type).Select(t => t.Key);

        /// <summary>
        /// The last value set on a node input: a handle, a number, an op or a [x y z w] list.
        /// </summary>
        public string Input(string node, string input)
        {
            return Args("MaterialNodeSetInput", 3).LastOrDefault(a => a[0] == node && a[1] == input)?[2];
        }

        /// <summary>
        /// Follows node inputs one after another.
        /// </summary>
        public string Follow(string node, params string[] inputs) => inputs.Aggregate(node, Input);

        public float[] Floats(string node, string input)
        {
            return Input(node, input).Trim('[', ']').Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// The object last given that name (or a name starting with it).
        /// </summary>
        public string Named(string name, bool prefix = false)
        {
            return Args("ObjectSetName(", 2).LastOrDefault(a => prefix ? a[1].StartsWith(name) : a[1] == name)?[0];
        }

        public string NameOf(string handle) => Last("ObjectSetName", handle);
    }
}
