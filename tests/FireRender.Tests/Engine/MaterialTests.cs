/*
 * Builds materials from material data, renders them, and reads the resulting node graph back from
 * the renderer call trace to check which nodes each kind of data produces and how they are wired.
 * Each scene comes from Build: it renders once, then adds one single-triangle mesh per material,
 * with the shape named after the material so graph.Named can find it. A NodeGraph only holds the
 * calls traced before it was built, so tests build a new one after each later render. Test images
 * go under a per-instance temporary folder that Dispose removes. A last test checks that colour
 * options parse the same under a comma-decimal culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Materials;
using FireRender.Types.Data;
using FireRender.Types.Events;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Procedural materials from material data, XML template materials, the emissive
    /// multiplier and the shader cache.
    /// </summary>
    public class MaterialTests : IDisposable
    {
        /// <summary>
        /// The random GUID suffix gives each test instance its own folder, because xUnit creates a
        /// new instance for every test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "materials-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit calls this after each test. The Exists check keeps tests that wrote no image, such
        /// as the locale test, from throwing. The recursive delete also removes the "a" and "b"
        /// subfolders.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void MaterialDataBuildsMetalGlassTransparentEmissiveTexturedAndCutOutGraphs()
        {
            // The texture is two pixels wide. ImageWidth later reads that width back from the
            // native image to show this file was the one loaded.
            var texture = Mesh.Png(_folder, 2, System.Drawing.Color.White);
            var grey = new ColorData(0.7f, 0.6f, 0.5f);
            var white = new ColorData(1, 1, 1);
            using (var harness = new RendererHarness())
            using (var trace = new EngineProbe.Trace())
            {
                // Each material has its own id, name and mesh group. The last two differ from each
                // other only in name and file, so the cut-out layouts can be compared.
                var graph = Build(harness, trace,
                    new MaterialData("m", "metal", "Polished Steel", "metal.p2m", grey, colorSpecular: white, specular: 0.8f, reflection: 0.3f),
                    new MaterialData("g", "glass", "thickglass", "Glass/thick.p2m", grey, transparency: 0.9f, indexOfRefraction: 1.5f, reflection: 0.5f),
                    new MaterialData("t", "clear", "clear plastic", "plastic.p2m", grey, colorSpecular: white, transparency: 0.3f),
                    new MaterialData("e", "lamp", "lamp", "lamp.p2m", grey, emission: 2),
                    new MaterialData("x", "textured", "wood", "wood.p2m", grey, textureFilename: texture),
                    new MaterialData("c", "cut", "diamondmeshplastic", "plastic.p2m", grey, textureFilename: texture),
                    new MaterialData("l", "link", "chainlinksteel", "metal.p2m", grey, textureFilename: texture));

                // Metal reflects in its diffuse colour, weighted by its specular when that is larger.
                var metal = graph.Last("ShapeSetMaterial", graph.Named("metal"));
                Assert.Equal("DIFFUSE", graph.Type(graph.Input(metal, "color0")));
                Assert.Equal("REFLECTION", graph.Type(graph.Input(metal, "color1")));
                // The reflection colour is the diffuse colour (0.7, 0.6, 0.5) with alpha 1, not
                // the white specular colour.
                AssertFloats(new[] { 0.7f, 0.6f, 0.5f, 1 }, graph.Floats(graph.Input(metal, "color1"), "color"));
                // The specular of 0.8 is larger than the reflection of 0.3, so 0.8 fills every RGB
                // component of the reflectance.
                AssertFloats(new[] { 0.8f, 0.8f, 0.8f, 1 }, graph.Floats(graph.Input(metal, "weight"), "reflectance"));
                // Only the tail of the name is fixed: a True flag followed by the material's name.
                Assert.EndsWith(":True:Polished Steel", graph.NameOf(metal));

                // Thick glass refracts by its IOR and blends transparency with reflection by an IOR Fresnel.
                var glass = graph.Last("ShapeSetMaterial", graph.Named("glass"));
                Assert.Equal("REFRACTION", graph.Type(graph.Input(glass, "color0")));
                // The scalar IOR of 1.5 is spread over the three colour components, with alpha 1.
                AssertFloats(new[] { 1.5f, 1.5f, 1.5f, 1 }, graph.Floats(graph.Input(glass, "color0"), "ior"));
                // Follow walks a chain of inputs: the glass node's color1 input, then that node's
                // color0 input.
                Assert.Equal("TRANSPARENT", graph.Type(graph.Follow(glass, "color1", "color0")));
                Assert.Equal("REFLECTION", graph.Type(graph.Follow(glass, "color1", "color1")));
                Assert.Equal("FRESNEL", graph.Type(graph.Input(glass, "weight")));

                // For transparent plastic the blend sits one level down, under the top node's
                // color0. Its weight of 0.3 is the transparency.
                var clear = graph.Follow(graph.Last("ShapeSetMaterial", graph.Named("clear")), "color0");
                Assert.Equal("DIFFUSE", graph.Type(graph.Input(clear, "color0")));
                Assert.Equal("TRANSPARENT", graph.Type(graph.Input(clear, "color1")));
                AssertFloats(new[] { 0.3f, 0.3f, 0.3f, 1 }, graph.Floats(clear, "weight"));

                var emission = graph.Follow(graph.Last("ShapeSetMaterial", graph.Named("lamp")), "color1");
                Assert.Equal("EMISSIVE", graph.Type(emission));
                // An emission of 2 reaches the emissive colour as (2, 2, 2) with alpha 1, before
                // any emissive multiplier.
                AssertFloats(new[] { 2f, 2, 2, 1 }, graph.Floats(graph.Input(emission, "color"), "color0"));

                // The texture tints the diffuse colour.
                var tint = graph.Follow(graph.Last("ShapeSetMaterial", graph.Named("textured")), "color0", "color");
                Assert.Equal("IMAGE_TEXTURE", graph.Type(graph.Input(tint, "color1")));
                // The image handle is taken from the texture node's "data" input and queried
                // natively, so this checks the loaded image and not just a file name.
                Assert.Equal(2u, ImageWidth(graph.Follow(tint, "color1", "data")));

                // Cut-outs: the texture weighs the surface against a transparent node, swapped for chain link.
                var cut = graph.Last("ShapeSetMaterial", graph.Named("cut"));
                // For "cut", the transparent node is color0 and the surface blend is color1. For
                // "link", the transparent node moves to color1, and in both the texture is the
                // weight.
                Assert.Equal("TRANSPARENT", graph.Type(graph.Input(cut, "color0")));
                Assert.Equal("BLEND", graph.Type(graph.Input(cut, "color1")));
                Assert.Equal("IMAGE_TEXTURE", graph.Type(graph.Input(cut, "weight")));
                var link = graph.Last("ShapeSetMaterial", graph.Named("link"));
                Assert.Equal("TRANSPARENT", graph.Type(graph.Input(link, "color1")));
                Assert.Equal("IMAGE_TEXTURE", graph.Type(graph.Input(link, "weight")));
            }
        }

        [Fact]
        public void TemplateMaterialsSetEachOptionTypeAndDeferredConnections()
        {
            // The two images sit in separate subfolders and have widths 2 and 3. That lets a test
            // tell which image a material received even though both use one template.
            var first = Mesh.Png(Path.Combine(_folder, "a"), 2, System.Drawing.Color.White);
            var second = Mesh.Png(Path.Combine(_folder, "b"), 3, System.Drawing.Color.White);
            using (var harness = new RendererHarness())
            using (var trace = new EngineProbe.Trace())
            {
                // These materials have no file argument. Their node names take the form
                // "<template>.<node>", built from the third argument.
                var graph = Build(harness, trace,
                    new MaterialData("1", "glossy", "Glossy", colorDiffuse: new ColorData(0.5f, 0.25f, 0),
                        colorSpecular: new ColorData(1, 0.5f, 0.25f), specular: 2, reflection: 0.4f, reflectiveRoughness: 0.3f),
                    new MaterialData("2", "first", "Textured", colorDiffuse: new ColorData(1, 1, 1), textureFilename: first),
                    new MaterialData("3", "second", "Textured", colorDiffuse: new ColorData(1, 1, 1), textureFilename: second));

                // The main node links to nodes built after it once all exist; data values replace the template's.
                var blend = graph.Last("ShapeSetMaterial", graph.Named("glossy"));
                Assert.Equal("Glossy.blend", graph.NameOf(blend));
                Assert.Equal("Glossy.diffuse", graph.NameOf(graph.Input(blend, "color0")));
                Assert.Equal("Glossy.reflection", graph.NameOf(graph.Input(blend, "color1")));
                // The blend weight is the data's reflection of 0.4, which replaces whatever value
                // the template holds.
                AssertFloats(new[] { 0.4f, 0.4f, 0.4f, 1 }, graph.Floats(blend, "weight"));
                AssertFloats(new[] { 0.5f, 0.25f, 0, 1 }, graph.Floats(graph.Input(blend, "color0"), "color"));
                // COLOR times its multiplier, FLOAT1 in the first component.
                AssertFloats(new[] { 2f, 1, 0.5f, 1 }, graph.Floats(graph.Input(blend, "color1"), "color"));
                // Roughness is a FLOAT1 option, so only its first component is compared, to four
                // decimal places.
                Assert.Equal(0.3f, graph.Floats(graph.Input(blend, "color1"), "roughness")[0], 4);

                // UINT and IMAGE options; each material gets the image its data names.
                var tint = graph.Input(graph.Last("ShapeSetMaterial", graph.Named("first")), "color");
                Assert.Equal("Textured.tint", graph.NameOf(tint));
                // A UINT option appears in the trace as a bare integer string.
                Assert.Equal("2", graph.Input(tint, "op"));
                Assert.Equal(2u, ImageWidth(graph.Follow(tint, "color0", "data")));
                var secondTint = graph.Input(graph.Last("ShapeSetMaterial", graph.Named("second")), "color");
                // The second material shares the "Textured" template but gets the 3-pixel image,
                // so images are not shared between materials.
                Assert.Equal(3u, ImageWidth(graph.Follow(secondTint, "color0", "data")));
            }
        }

        [Fact]
        public void EmissiveMultiplierScalesEmissionAndEqualDataReusesTheCachedShader()
        {
            // The same data is copied later through MaterialData's copy constructor to test shader
            // reuse.
            var lamp = new MaterialData("e", "lamp", "lamp", "lamp.p2m", new ColorData(1, 1, 1), emission: 2);
            using (var harness = new RendererHarness())
            using (var trace = new EngineProbe.Trace())
            {
                var graph = Build(harness, trace, lamp);
                var material = graph.Last("ShapeSetMaterial", graph.Named("lamp"));
                var color = graph.Follow(material, "color1", "color");
                // Node creations so far; the count must grow once a material with different data
                // is added.
                var nodes = graph.Args("MaterialSystemCreateNode(", 2).Count();

                var settings = new SceneSettingsData();
                // The multiplier of 3 turns the existing emission of 2 into 6 and the new
                // material's emission of 1 into 3.
                settings.Lighting.EmissiveMultiplier = 3;
                EngineProbe.Render(harness, () =>
                {
                    // Equal data shares the shader; other data with the same id gets its own.
                    harness.Systems.Model.AddMeshData(Mesh.Triangles(2, "g", "same", 1, new MaterialData(lamp)));
                    harness.Systems.Model.AddMeshData(Mesh.Triangles(3, "g", "other", 1,
                        new MaterialData("e", "lamp", "lamp", "lamp.p2m", new ColorData(1, 1, 1), emission: 1)));
                }, settings);
                // A fresh graph is needed, since the earlier one lacks the calls from this render.
                graph = new NodeGraph(trace);
                AssertFloats(new[] { 6f, 6, 6, 1 }, graph.Floats(color, "color0"));
                // The "same" shape was given the very material node handle created for "lamp", so
                // no new shader was built.
                Assert.Equal(material, graph.Last("ShapeSetMaterial", graph.Named("same")));
                var other = graph.Last("ShapeSetMaterial", graph.Named("other"));
                Assert.NotEqual(material, other);
                // Built after the change, it takes the multiplier at once.
                AssertFloats(new[] { 3f, 3, 3, 1 }, graph.Floats(graph.Follow(other, "color1", "color"), "color0"));
                Assert.True(graph.Args("MaterialSystemCreateNode(", 2).Count() > nodes);

                // Rendering without these settings brings the existing emissive colour back to 2,
                // the data's own value.
                EngineProbe.Render(harness);
                AssertFloats(new[] { 2f, 2, 2, 1 }, new NodeGraph(trace).Floats(color, "color0"));
            }
        }

        [Fact]
        public void ColourOptionsReadTheSameInEveryLocale()
        {
            // The thread culture is saved so the finally block can restore it for tests that run
            // later on this thread.
            var culture = Thread.CurrentThread.CurrentCulture;
            // German formatting uses a comma as the decimal separator, so culture-sensitive
            // parsing would misread "0.5".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The option string is three semicolon-separated channels.
                var color = new XMLMaterialColorOptionValue("0.5;0.25;1").Color.Value;
                AssertFloats(new[] { 0.5f, 0.25f, 1 }, color.RGB());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Renders once to apply scene settings, then adds one triangle per material, named by the
        /// material's name, and renders again.
        /// </summary>
        internal static NodeGraph Build(RendererHarness harness, EngineProbe.Trace trace, params MaterialData[] materials)
        {
            EngineProbe.Render(harness);
            EngineProbe.Render(harness, () =>
            {
                for (var i = 0; i < materials.Length; i++)
                {
                    // Each material gets its own group, "group0", "group1" and so on.
                    harness.Systems.Model.AddMeshData(Mesh.Triangles(1, "group" + i, materials[i].Name, 1, materials[i]));
                }
            });
            // A failure in building any material is reported as a RenderError, which fails the
            // build here.
            Assert.Empty(harness.Received<RenderError>());
            return new NodeGraph(trace);
        }

        private static uint ImageWidth(string image)
        {
            // The buffer is sized to Rpr.ImageDesc and filled by ImageGetInfo with the DESC query.
            // The first 32-bit field of that struct is returned as the width.
            var size = Marshal.SizeOf(typeof(Rpr.ImageDesc));
            var desc = Marshal.AllocHGlobal(size);
            // The trace records the image handle as a decimal string, which is parsed back into a
            // pointer.
            Rpr.ImageGetInfo(new IntPtr(long.Parse(image)), Rpr.ImageInfo.DESC, size, desc, out _);
            var width = (uint)Marshal.ReadInt32(desc);
            Marshal.FreeHGlobal(desc);
            return width;
        }

        internal static void AssertFloats(float[] expected, float[] actual)
        {
            // The Near comparer allows for float rounding per element. The arrays must still have
            // the same length.
            Assert.Equal(expected, actual, new EngineProbe.Near());
        }
    }
}
