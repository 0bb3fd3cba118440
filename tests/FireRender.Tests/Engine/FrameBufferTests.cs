using System;
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.FrameBuffers;
using FireRender.Types;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// AOV and composite frame buffers, the output composite, Acquire and the
    /// RprFrameBufferData128 readers.
    /// </summary>
    public class FrameBufferTests
    {
        /// <summary>
        /// The example's path: BACKGROUND, OPACITY and SHADOW_CATCHER AOVs and an output composite
        /// handed to the floor, a colour background, then a mesh; read with Acquire.
        /// </summary>
        [Fact]
        public void OutputCompositeIsColourOverBackgroundByOpacity()
        {
            var colour = new Color();
            using (var harness = new RendererHarness())
            {
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.BACKGROUND, false);
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.OPACITY, true);
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.SHADOW_CATCHER, false);
                var output = new RprOutputFrameBuffer(harness.Renderer.Context);
                harness.Renderer.AddCompositeFrameBuffer("output", output);
                harness.Systems.Floor.SetFrameBuffer(output);

                // A colour background, packed 0x00BBGGRR; it brings a sky, which lights COLOR.
                harness.Publish(new BackgroundDataChanged(new BackgroundData { Type = BackgroundTypes.Color, TopGradientColor = 0xCC6633 }));
                using (var trace = new EngineProbe.Trace())
                {
                    var settings = RendererHarness.PassLimit(3);
                    settings.Floor.ShadowIntensity = 0.25;
                    harness.Publish(new SceneSettingsChanged(settings));
                    harness.Renderer.Start();
                    Assert.True(harness.WaitFor<RenderComplete>());

                    // The floor passes its shadow intensity to the composite's intensity constant.
                    Assert.Contains(trace.Lines(), l => l.StartsWith("CompositeSetInput4f(") && l.EndsWith(", constant.input, [0.25 0.25 0.25 1])"));
                }

                // No shape: opacity 0, so the output is the background.
                harness.Systems.FrameBuffers.Acquire(access =>
                {
                    var data = access.GetCompositeData128("output");
                    Assert.True(data.IsValid);
                    AssertColor(new Color(0.2f, 0.4f, 0.8f, 1), data.GetColor(data.Width - 1, data.Height - 1));

                    // Not resolved: the raw sums, alpha counting the passes.
                    AssertColor(new Color(0.6f, 1.2f, 2.4f, 3), access.GetAovData128(Rpr.Aov.BACKGROUND).GetColor(0, 0));
                    AssertColor(new Color(0, 0, 0, 1), access.GetAovData128(Rpr.Aov.OPACITY).GetColor(0, 0));
                    colour = access.GetAovData128(Rpr.Aov.COLOR).GetColor(0, 0);
                    Assert.NotEqual(0, colour.R);

                    // A caller's array of the right length is filled, not replaced.
                    var dest = new float[data.Pixels.Length];
                    Assert.Same(dest, access.GetAovData128(Rpr.Aov.COLOR, dest).Pixels);

                    // Bitmaps are blue, green, red, alpha.
                    var bitmap = access.GetCompositeData32("output");
                    Assert.Equal(data.Width * data.Height * 4, bitmap.Pixels.Length);
                    AssertBytes(new byte[] { 204, 102, 51, 255 }, bitmap.Pixels);
                    AssertBytes(new[] { colour.B, colour.G, colour.R, 1 }.Select(c => (byte)Math.Min(255, c * 255)).ToArray(), access.GetAovData32(Rpr.Aov.COLOR).Pixels);
                });

                // A mesh makes the opacity 1, so the output becomes the colour.
                harness.ClearReceived();
                harness.Systems.Model.AddMeshData(new MeshData(1, groupId: "body", vertices: new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, normals: new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }));
                Assert.True(harness.WaitFor<RenderComplete>());
                harness.Systems.FrameBuffers.Acquire(access =>
                {
                    AssertColor(colour, access.GetCompositeData128("output").GetColor(3, 2));
                    AssertColor(new Color(1, 1, 1, 1), access.GetAovData128(Rpr.Aov.OPACITY).GetColor(0, 0));
                });
            }
        }

        /// <summary>
        /// The readers index rows of Width pixels, scale normalized coordinates by the size, centre
        /// normals on 0.5 and read a 16-bit value from red (low) and green (high).
        /// </summary>
        [Fact]
        public void Data128ReadersIndexByRowsOfWidth()
        {
            var pixels = new float[3 * 2 * 4];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = i / 100f;
            }
            // Pixel (2, 1): a normal pointing along +x, and the value 255 + 127 * 256.
            Array.Copy(new[] { 1f, 0.5f, 0.5f, 1f }, 0, pixels, 20, 4);
            Array.Copy(new[] { 1f, 0.5f, 0f, 1f }, 0, pixels, 4, 4);
            var data = new RprFrameBufferData128 { Pixels = pixels, Width = 3, Height = 2 };

            AssertColor(new Color(0.12f, 0.13f, 0.14f, 0.15f), data.GetColor(0, 1));
            AssertColor(new Color(0.12f, 0.13f, 0.14f, 0.15f), data.GetColorN(0.2, 0.6));
            Assert.Equal(new Vector3(0.16, 0.17, 0.18), data.GetValueN(0.4, 0.9));
            Assert.Equal(new Vector3(1, 0, 0), data.GetNormal(2, 1));
            Assert.Equal(new Vector3(1, 0, 0), data.GetNormalN(0.99, 0.99));
            Assert.Equal(255u + 127u * 256u, data.GetUint(1, 0));
            Assert.Equal(255u + 127u * 256u, data.GetUintN(0.5, 0));

            data.Dispose();
            Assert.False(data.IsValid);
        }

        /// <summary>
        /// A buffer without resolve reads its new pixels as a bitmap before any resolve.
        /// </summary>
        [Fact]
        public void NewBuffersReadAsBitmapsBeforeAResolve()
        {
            using (var harness = new RendererHarness())
            using (var buffer = new RprFrameBuffer(harness.Renderer.Context, false))
            {
                buffer.SetSize(4, 2);
                Assert.Equal(Enumerable.Repeat(new byte[] { 0, 0, 0, 255 }, 8).SelectMany(p => p), buffer.GetData32(null));
            }
        }

        private static void AssertBytes(byte[] expected, byte[] actual)
        {
            Assert.True(expected.Select((b, i) => Math.Abs(b - actual[i]) <= 1).All(x => x), $"expected {string.Join(" ", expected)}, got {string.Join(" ", actual.Take(4))}");
        }

        private static void AssertColor(Color expected, Color actual)
        {
            Assert.True(Color.NearlyEquals(expected, actual), $"expected {expected}, got {actual}");
        }
    }
}
