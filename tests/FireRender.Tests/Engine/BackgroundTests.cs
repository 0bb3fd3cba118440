/*
 * Checks background and environment handling by rendering through a harness and then reading back
 * pixels from framebuffers and calls from an engine trace. Each test gets a fresh instance, so the
 * constructor writes a new 2x2 PNG under a unique temp name and Dispose deletes it. Background
 * publishes a BackgroundDataChanged inside the render callback, optionally after a scene change,
 * and can pass scene settings. Multiplier builds those settings with only the environment
 * multiplier changed. EnvironmentTransform pairs the last light given an environment image with
 * that light's last transform in the trace.
 */
using System;
using System.IO;
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Images;
using FireRender.Types;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using Xunit;
using Drawing = System.Drawing;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Background (none, colour, gradient, image, white furnace), environment image or
    /// colour, sky with its sun light and the environment multiplier.
    /// </summary>
    public sealed class BackgroundTests : IDisposable
    {
        /// <summary>
        /// A 2x2 PNG of RGB (0, 51, 255), whose mean is (0, 0.2, 1).
        /// </summary>
        private readonly string _image = Path.Combine(Path.GetTempPath(), "background-" + Guid.NewGuid().ToString("N") + ".png");

        /// <summary>
        /// xUnit builds one instance per test, so each test writes its own file, named with a new
        /// Guid, and no two tests share it.
        /// </summary>
        public BackgroundTests()
        {
            using (var bitmap = new Drawing.Bitmap(2, 2))
            {
                using (var graphics = Drawing.Graphics.FromImage(bitmap))
                {
                    // Alpha 255 keeps the colour opaque; 51 / 255 = 0.2 and 255 / 255 = 1 give the
                    // mean of (0, 0.2, 1) that the tests expect.
                    graphics.Clear(Drawing.Color.FromArgb(255, 0, 51, 255));
                }
                bitmap.Save(_image, Drawing.Imaging.ImageFormat.Png);
            }
        }

        /// <summary>
        /// Runs after each test and deletes only the shared PNG; the extra environment file in the
        /// mirroring test is deleted by that test.
        /// </summary>
        public void Dispose() => File.Delete(_image);

        [Fact]
        public void EachBackgroundTypeSetsTheSceneBackground()
        {
            using (var harness = new RendererHarness())
            {
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.BACKGROUND, true);

                // Colours are packed 0x00BBGGRR.
                Background(harness, new BackgroundData { Type = BackgroundTypes.Color, TopGradientColor = 0xFF6633 });
                // 0xFF6633 unpacks as RR 0x33 = 51 → 0.2, GG 0x66 = 102 → 0.4 and BB 0xFF → 1, so
                // the expected colour is (0.2, 0.4, 1).
                EngineProbe.AssertRgb(0.2f, 0.4f, 1, EngineProbe.Pixel(harness, Rpr.Aov.BACKGROUND));

                // Top to bottom over the render height: the mean is half way.
                Background(harness, new BackgroundData { Type = BackgroundTypes.Gradient, TopGradientColor = 0x0000FF });
                // Top colour 0x0000FF is red 1, so the expected red at the middle is 0.5, within
                // 0.01.
                EngineProbe.AssertRgb(0.5f, 0, 0, EngineProbe.Pixel(harness, Rpr.Aov.BACKGROUND), 0.01f);

                Background(harness, new BackgroundData { Type = BackgroundTypes.Image, BackgroundImage = _image });
                EngineProbe.AssertRgb(0, 0.2f, 1, EngineProbe.Pixel(harness, Rpr.Aov.BACKGROUND), 0.01f);

                Background(harness, new BackgroundData { Type = BackgroundTypes.WhiteFurnace });
                EngineProbe.AssertRgb(1, 1, 1, EngineProbe.Pixel(harness, Rpr.Aov.BACKGROUND));

                Background(harness, new BackgroundData { Type = BackgroundTypes.None });
                EngineProbe.AssertRgb(0, 0, 0, EngineProbe.Pixel(harness, Rpr.Aov.BACKGROUND));
            }
        }

        [Fact]
        public void EnvironmentImageTurnsByItsRotationOrTheSunAndScalesWithTheMultiplier()
        {
            using (var trace = new EngineProbe.Trace())
            using (var harness = new RendererHarness())
            {
                var environment = new BackgroundData { EnvType = EnvironmentType.Image, EnvImage = _image, EnvRotation = 90 };
                Background(harness, environment);
                EngineProbe.AssertRgb(0, 0.2f, 1, EngineProbe.Pixel(harness, Rpr.Aov.COLOR), 0.01f);
                // EnvRotation 90 must reach the engine as a Y rotation of 90 degrees on the
                // environment light, compared element by element within the Near tolerance.
                Assert.Equal((float[])Matrix.RotationByYGenerate(90), EnvironmentTransform(trace), new EngineProbe.Near());

                EngineProbe.Render(harness, settings: Multiplier(2));
                // Doubling the multiplier doubles the image mean to (0, 0.4, 2), without the
                // background being published again.
                EngineProbe.AssertRgb(0, 0.4f, 2, EngineProbe.Pixel(harness, Rpr.Aov.COLOR), 0.01f);

                // A dynamic sky turns with the sun instead of its rotation.
                Background(harness, new BackgroundData { EnvType = EnvironmentType.DynamicSky, EnvImage = _image, EnvRotation = 90 });
                // getSunAzimuth returns radians clockwise from north, so the expected rotation is
                // that angle in degrees, negated.
                var sun = -Maths.ToDegrees(RprHelper.getSunAzimuth());
                Assert.Equal((float[])Matrix.RotationByYGenerate(sun), EnvironmentTransform(trace), new EngineProbe.Near());

                // Without a file the environment is a colour light, which the engine makes black.
                Background(harness, new BackgroundData { EnvType = EnvironmentType.Image, EnvImage = _image + ".missing" }, Multiplier(2));
                // The extra suffix names a file that doesn't exist, so even with multiplier 2 the
                // result must be black.
                EngineProbe.AssertRgb(0, 0, 0, EngineProbe.Pixel(harness, Rpr.Aov.COLOR));
            }
        }

        [Fact]
        public void SkyBuildsTheEnvironmentAndASunThatSetsBelowTheHorizon()
        {
            using (var trace = new EngineProbe.Trace())
            using (var harness = new RendererHarness())
            {
                var sky = new BackgroundData { EnvType = EnvironmentType.Sky, Sky = new SkyData { Altitude = 30, Turbidity = 5.5f } };
                Background(harness, sky);
                var lit = EngineProbe.Pixel(harness, Rpr.Aov.COLOR);
                // Only blue is checked, because the sky image is bluish above the horizon.
                Assert.True(lit.B > 0);

                // Sun: turbidity 5.5 gives softness 0.063, and a sun above the horizon has a tenth of
                // the helper's colour as power.
                var sun = trace.Calls("DirectionalLightSetShadowSoftness").Single();
                // Compared to three decimal places.
                Assert.Equal(0.063f, sun.Value.Single(), 3);
                var color = new float[3];
                RprHelper.getSunLightColor(color);
                // The last power call is the one checked, so earlier calls during setup don't
                // matter.
                Assert.Equal(color.Select(c => c / 10), trace.Calls("DirectionalLightSetRadiantPower3f").Last().Value, new EngineProbe.Near());

                // The multiplier scales sky and sun alike.
                EngineProbe.Render(harness, settings: Multiplier(2));
                // The pixel from the first render, doubled, with an absolute tolerance of 1e-3 on
                // each channel.
                EngineProbe.AssertRgb(lit.R * 2, lit.G * 2, lit.B * 2, EngineProbe.Pixel(harness, Rpr.Aov.COLOR), 1e-3f);

                // A sun well below the horizon leaves the scene.
                Background(harness, new BackgroundData { EnvType = EnvironmentType.Sky, Sky = new SkyData { Altitude = -30 } });
                // sun.Key is the sun light's handle, so the last Scene call that ends with that
                // handle must be a detach.
                Assert.StartsWith("SceneDetachLight", trace.Lines().Last(l => l.StartsWith("Scene") && l.EndsWith($", {sun.Key})")));

                // An image environment replaces the sky and drops the sun.
                Background(harness, new BackgroundData { EnvType = EnvironmentType.Image, EnvImage = _image }, Multiplier(2));
                // Multiplier 2 applies to the image as well, giving (0, 0.4, 2) with no sky light
                // left.
                EngineProbe.AssertRgb(0, 0.4f, 2, EngineProbe.Pixel(harness, Rpr.Aov.COLOR), 0.01f);
            }
        }

        [Fact]
        public void ImageBackgroundOverridesRefractionWithALightThatFollowsTheCamera()
        {
            using (var trace = new EngineProbe.Trace())
            using (var harness = new RendererHarness())
            {
                // The view raised by 5: the override light gets its inverse, moved 5 down.
                Background(harness, new BackgroundData { Type = BackgroundTypes.Image, BackgroundImage = _image },
                    change: () => harness.Systems.Cameras.ViewCamera.SetData(LightTests.View(Matrix.Translation(0, 5, 0), 5)));
                // The handle is the third comma-separated field of the last refraction override
                // call, with spaces and the closing parenthesis trimmed; "0" would mean no light.
                var light = trace.Lines().Last(l => l.StartsWith("SceneSetEnvironmentOverride") && l.Contains("REFRACTION")).Split(',')[2].Trim(' ', ')');
                Assert.NotEqual("0", light);
                // The same light must also be set as the transparency override.
                Assert.Contains(trace.Lines(), l => l.StartsWith("SceneSetEnvironmentOverride") && l.Contains("TRANSPARENCY") && l.EndsWith(light + ")"));
                var transform = trace.Calls("LightSetTransform").Last(c => c.Key == light).Value;
                // The view camera is raised by 5, so element 7 of the light's last transform must
                // hold the inverse offset, -5.
                Assert.Equal(-5, transform[7], 3);

                // No background clears the overrides and deletes the light.
                Background(harness, new BackgroundData { Type = BackgroundTypes.None });
                // Clearing the refraction override passes a zero handle as the last argument.
                Assert.Contains(trace.Lines(), l => l.StartsWith("SceneSetEnvironmentOverride") && l.Contains("REFRACTION") && l.EndsWith(", 0)"));
                Assert.Contains(trace.Lines(), l => l.StartsWith("ObjectDelete(" + light));
            }
        }

        [Fact]
        public void AnImageBackgroundLeavesTheEnvironmentImageMirrored()
        {
            var environment = _image + ".environment.png";
            using (var bitmap = new Drawing.Bitmap(2, 1))
            {
                bitmap.SetPixel(0, 0, Drawing.Color.FromArgb(255, 0, 0));
                // Red on the left and blue on the right, so a mirrored copy shows as blue then
                // red.
                bitmap.SetPixel(1, 0, Drawing.Color.FromArgb(0, 0, 255));
                bitmap.Save(environment, Drawing.Imaging.ImageFormat.Png);
            }
            using (var trace = new EngineProbe.Trace())
            using (var harness = new RendererHarness())
            {
                Background(harness, new BackgroundData { Type = BackgroundTypes.Image, BackgroundImage = _image, EnvType = EnvironmentType.Image, EnvImage = environment });
                var image = trace.Lines().Last(l => l.StartsWith("EnvironmentLightSetImage(")).Split(',')[1].Trim(' ', ')');
                // Four bytes per pixel, RGBA: blue first and red second shows that the environment
                // image was flipped horizontally.
                Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255 }, ImageTests.Data(new IntPtr(long.Parse(image))));
            }
            // Deleted here because Dispose removes only the shared image.
            File.Delete(environment);
        }

        [Fact]
        public void AFailedEnvironmentImageIsFreedOnce()
        {
            using (var harness = new RendererHarness())
            {
                var context = harness.Renderer.Context.Ptr;
                var images = new RPRLoadedImages();
                // Adding the image to the collection hands it to DestroyAll; the test name expects
                // it to be freed only once, by that call.
                var image = BackgroundWorker.GenerateColorImage(context, ColorData.White);
                images.Add(image);

                // Without a scene the light can't be attached.
                BackgroundWorker.BackgroundSetter = Rpr.SceneAttachLight;
                var light = BackgroundWorker.ApplyEnvironmentImage(context, IntPtr.Zero, image, images, new BackgroundData(), "", 1);
                Assert.Equal(IntPtr.Zero, light.Light);
                images.DestroyAll();
            }
        }

        private static void Background(RendererHarness harness, BackgroundData data, SceneSettingsData settings = null, Action change = null)
        {
            // The change runs before the publish, inside the same callback, so both reach the
            // engine before that render.
            EngineProbe.Render(harness, () => { change?.Invoke(); harness.Publish(new BackgroundDataChanged(data)); }, settings);
        }

        private static float[] EnvironmentTransform(EngineProbe.Trace trace)
        {
            var light = trace.Calls("EnvironmentLightSetImage").Last().Key;
            // Filters the transform calls to the key taken from the image call, so transforms on
            // other lights are ignored.
            return trace.Calls("LightSetTransform").Last(c => c.Key == light).Value;
        }

        private static SceneSettingsData Multiplier(double multiplier)
        {
            var settings = new SceneSettingsData();
            // All other settings keep their defaults, so the multiplier is the only thing that
            // differs between renders.
            settings.Lighting.EnvironmentMultiplier = multiplier;
            return settings;
        }
    }
}
