/*
 * Checks that published scene settings reach the render context as parameters and shape the colour
 * frame buffer. The first test changes the registry's interactive sample count, renders at full
 * quality, then sets and clears the view camera's Moving flag to get an interactive pass between
 * two normal ones. It restores the registry in finally. The second test publishes resolutions and
 * aspect requests and polls until the buffer reaches each expected size. Until is the shared poll
 * with a ten-second deadline, and the harness records RenderComplete messages so each wait can
 * count passes.
 */
using System;
using System.Threading;
using FireRender.Types.Data;
using FireRender.Types.Events;
using Xunit;
using static FireRender.Tests.Engine.EngineProbe;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Render settings. Quality gives the samples and ray depth, which interactive mode caps;
    /// resolution and aspect give the frame-buffer size, which interactive mode scales; texture
    /// compression.
    /// </summary>
    public class RenderSettingsTests
    {
        [Fact]
        public void QualityAndCompressionReachTheContextAndAMovingCameraRendersSmallerAtInteractiveQuality()
        {
            // Two separate loads: saved keeps the registry values for the finally block, while
            // settings is changed and written.
            var saved = SettingsData.LoadFromRegistry();
            var settings = SettingsData.LoadFromRegistry();
            // This is the sample count expected as "aasamples" once the camera moves.
            settings.InteractiveAASamples = 3;
            SettingsData.WriteToRegistry(settings);
            try
            {
                using (var harness = new RendererHarness())
                {
                    var context = harness.Renderer.Context.Ptr;
                    var data = RendererHarness.PassLimit(2);
                    data.Quality.AASamples = 4;
                    data.Quality.MaxRayBounces = 12;
                    data.Render.TextureCompressionEnabled = true;
                    harness.Publish(new SceneSettingsChanged(data));
                    harness.Renderer.Start();
                    Assert.True(harness.WaitFor<RenderComplete>());
                    // Enabled texture compression shows up as 1u beside the requested 4 samples
                    // and 12 bounces.
                    Assert.Equal(new object[] { 4u, 12u, 1u }, Parameters(context, "aasamples", "maxRecursion", "texturecompression"));
                    // The third value is width × height × 4, here 800 × 600 × 4 = 1,920,000.
                    Assert.Equal((800, 600, 800 * 600 * 4), ColorSize(harness));

                    harness.Systems.Cameras.ViewCamera.Moving = true;
                    // WaitFor matches every recorded message, including earlier ones, so the count
                    // predicate is what makes this wait for the next pass rather than return at
                    // once.
                    Assert.True(harness.WaitFor<RenderComplete>(c => harness.Received<RenderComplete>().Count == 2));
                    // The samples come from the registry's interactive value (3) and the ray depth
                    // drops from 12 to 8.
                    Assert.Equal(new object[] { 3u, 8u }, Parameters(context, "aasamples", "maxRecursion"));
                    // Each side is halved: 800 × 600 becomes 400 × 300.
                    Assert.Equal((400, 300, 400 * 300 * 4), ColorSize(harness));

                    harness.Systems.Cameras.ViewCamera.Moving = false;
                    Assert.True(harness.WaitFor<RenderComplete>(c => harness.Received<RenderComplete>().Count == 3));
                    Assert.Equal(new object[] { 4u, 12u }, Parameters(context, "aasamples", "maxRecursion"));
                    Assert.Equal((800, 600, 800 * 600 * 4), ColorSize(harness));

                    // The fresh settings leave TextureCompressionEnabled unset, and the parameter
                    // is expected to fall back to 0.
                    data = RendererHarness.PassLimit(2);
                    harness.Publish(new SceneSettingsChanged(data));
                    // No render is awaited here, so the parameter is polled until it changes or
                    // Until gives up after ten seconds.
                    Assert.True(Until(() => Equals(0u, Parameters(context, "texturecompression")[0])));
                }
            }
            finally
            {
                SettingsData.WriteToRegistry(saved);
            }
        }

        [Fact]
        public void FrameBufferSizeKeepsTheMinimumAndTheRequestedAspect()
        {
            using (var harness = new RendererHarness())
            {
                var frameBuffers = harness.Systems.FrameBuffers;
                Resolution(harness, 800, 600);
                AssertSize(harness, 800, 600);
                // An aspect of 2 keeps the width and sets the height to width / 2: 800 becomes 800
                // × 400.
                frameBuffers.RequestAspectRatioChange(2);
                AssertSize(harness, 800, 400);
                Assert.Equal(2f, frameBuffers.AspectRatio);
                Resolution(harness, 1000, 600);
                // With the aspect held, a 1000-wide request gives a height of 1000 / 2 = 500.
                AssertSize(harness, 1000, 500);

                // too small: the height is raised to the minimum and the width follows the aspect
                Resolution(harness, 50, 30);
                // The height of 30 becomes 100, and the width becomes 100 × 2 = 200.
                AssertSize(harness, 200, 100);
                // without an aspect both sides keep the minimum, whichever was set last
                frameBuffers.RequestAspectRatioChange(-1);
                // A negative aspect clears it.
                AssertSize(harness, 100, 100);

                // interactive mode only ever makes buffers smaller
                Resolution(harness, 200, 150);
                AssertSize(harness, 200, 150);
                harness.Renderer.Start();
                Assert.True(harness.WaitFor<RenderComplete>());
                harness.Systems.Cameras.ViewCamera.Moving = true;
                Assert.True(harness.WaitFor<RenderComplete>(c => harness.Received<RenderComplete>().Count == 2));
                // Halving would give 100 × 75, yet the size stays 200 × 150.
                AssertSize(harness, 200, 150);
            }
        }

        /// <summary>
        /// Each call starts from new PassLimit(1) data, so every setting except the resolution goes
        /// back to its default.
        /// </summary>
        private static void Resolution(RendererHarness harness, uint width, uint height)
        {
            var data = RendererHarness.PassLimit(1);
            data.Resolution.Width = width;
            data.Resolution.Height = height;
            harness.Publish(new SceneSettingsChanged(data));
        }

        private static void AssertSize(RendererHarness harness, int width, int height)
        {
            // The result of Until is ignored, so on timeout the assertion below reports the size
            // actually reached.
            Until(() => ColorSize(harness).Item1 == width && ColorSize(harness).Item2 == height);
            var size = ColorSize(harness);
            Assert.Equal((width, height), (size.Item1, size.Item2));
        }

        internal static bool Until(Func<bool> condition)
        {
            // The condition is checked before the deadline, so a condition that already holds
            // returns true without sleeping.
            var until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    return false;
                }
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
