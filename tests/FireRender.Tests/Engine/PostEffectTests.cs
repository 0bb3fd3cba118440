using System;
using System.Collections.Generic;
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Post effects attached and detached as the post-process data says, and output levels
    /// applied to the pixels read back.
    /// </summary>
    public class PostEffectTests
    {
        /// <summary>
        /// Each data set leaves attached exactly the effects it asks for, with its values; the
        /// tone-mapping operator and display gamma go to the context. Followed through the trace.
        /// </summary>
        [Fact]
        public void EffectsFollowThePostProcessData()
        {
            using (var harness = new RendererHarness())
            using (var trace = new EngineProbe.Trace())
            {
                var settings = RendererHarness.PassLimit(1);
                var post = settings.PostProcess;
                post.ToneMapping.Type = ToneMappingType.Reinhard;
                post.ToneMapping.Reinhard.Burn = 5;
                post.WhiteBalance.Enabled = true;
                post.WhiteBalance.ColorSpace = ColorSpace.AdobeRgb;
                post.WhiteBalance.ColorTemperature = 5000;
                post.GammaCorrection.DisplayGamma = 2.2;
                harness.Publish(new SceneSettingsChanged(settings));
                harness.Renderer.Start();
                Assert.True(harness.WaitFor<RenderComplete>());
                Assert.Equal(new[] { "NORMALIZATION", "TONE_MAP", "WHITE_BALANCE", "GAMMA_CORRECTION" }, Attached(trace));
                Assert.Equal("2", Last(trace, "tonemapping.type"));
                Assert.Equal("5", Last(trace, "tonemapping.reinhard02.burn"));
                Assert.Equal("ADOBE_RGB", Last(trace, "colorspace"));
                Assert.Equal("5000", Last(trace, "colortemp"));
                Assert.Equal("2.2", Last(trace, "displaygamma"));

                // Simple tone mapping on its own effect, white balance off, a gamma of 1 nudged.
                settings = RendererHarness.PassLimit(1);
                settings.PostProcess.ToneMapping.Type = ToneMappingType.Simple;
                settings.PostProcess.ToneMapping.Simple.Exposure = 0.5;
                Apply(harness, settings);
                Assert.Equal(new[] { "NORMALIZATION", "SIMPLE_TONEMAP", "GAMMA_CORRECTION" }, Attached(trace));
                Assert.Equal("0", Last(trace, "tonemapping.type"));
                Assert.Equal("0.5", Last(trace, "exposure"));
                Assert.Equal("1.0001", Last(trace, "displaygamma"));

                settings = RendererHarness.PassLimit(1);
                settings.PostProcess.ToneMapping.Type = ToneMappingType.Photolinear;
                settings.PostProcess.ToneMapping.Photolinear.FStop = 4;
                Apply(harness, settings);
                Assert.Equal(new[] { "NORMALIZATION", "TONE_MAP", "GAMMA_CORRECTION" }, Attached(trace));
                Assert.Equal("1", Last(trace, "tonemapping.type"));
                Assert.Equal("4", Last(trace, "tonemapping.photolinear.fstop"));

                // Disposing the renderer detaches everything.
                harness.Dispose();
                Assert.Empty(Attached(trace));
            }
        }

        /// <summary>
        /// Black/white levels remap 0..1 onto black..white and clamp; RGB levels scale each channel
        /// without clamping; the bitmap read follows the levels too.
        /// </summary>
        [Fact]
        public void OutputLevelsApplyToReadBackPixels()
        {
            using (var harness = new RendererHarness())
            {
                // Radiant power 500 * 0.002 * colour.
                harness.Publish(new LightsChanged(new[] { new LightData { Type = LightTypes.Point, Intensity = 500, Color = new Color(0.8f, 0.4f, 0.2f, 1) } }));
                harness.RenderPasses(2);
                Assert.Equal(new Color(0.8f, 0.4f, 0.2f, 1), Read(harness));

                var settings = RendererHarness.PassLimit(2);
                Levels(settings, OutputLevelsCurrentState.BlackWhiteLevels, 10, 90, 100, 100, 100);
                Apply(harness, settings);
                Assert.Equal(new Color(0.74f, 0.42f, 0.26f, 1), Read(harness));

                settings = RendererHarness.PassLimit(2);
                Levels(settings, OutputLevelsCurrentState.RgbLevels, 10, 90, 50, 100, 600);
                Apply(harness, settings);
                Assert.Equal(new Color(0.4f, 0.4f, 1.2f, 1), Read(harness));
                harness.Systems.FrameBuffers.Acquire(access =>
                    Assert.Equal(new byte[] { 255, 102, 102, 255 }, access.GetAovData32(Rpr.Aov.COLOR).Pixels.Take(4)));
            }
        }

        /// <summary>
        /// Publishes new scene settings and waits until the idle renderer has applied them.
        /// </summary>
        private static void Apply(RendererHarness harness, SceneSettingsData settings)
        {
            harness.ClearReceived();
            harness.Publish(new SceneSettingsChanged(settings));
            Assert.True(harness.WaitFor<IterationComplete>());
        }

        private static void Levels(SceneSettingsData settings, OutputLevelsCurrentState state, double black, double white, double red, double green, double blue)
        {
            var levels = settings.PostProcess.OutputLevels;
            levels.State = state;
            levels.BlackLevel = black;
            levels.WhiteLevel = white;
            levels.RedLevel = red;
            levels.GreenLevel = green;
            levels.BlueLevel = blue;
        }

        private static Color Read(RendererHarness harness)
        {
            var color = new Color();
            harness.Systems.FrameBuffers.Acquire(access => color = access.GetAovData128(Rpr.Aov.COLOR).GetColor(1, 1));
            return new Color((float)Math.Round(color.R, 4), (float)Math.Round(color.G, 4), (float)Math.Round(color.B, 4), color.A);
        }

        /// <summary>
        /// The value last given to a named parameter: "Call(handle, name, value)".
        /// </summary>
        private static string Last(EngineProbe.Trace trace, string name)
        {
            return trace.Lines().Select(l => l.Split(new[] { ", " }, StringSplitOptions.None))
                .Last(a => a.Length == 3 && a[1] == name)[2].TrimEnd(')');
        }

        /// <summary>
        /// The types of the post effects attached now, in attach order. A created effect's handle is
        /// learnt from the attach that follows its creation.
        /// </summary>
        private static string[] Attached(EngineProbe.Trace trace)
        {
            var types = new Dictionary<string, string>();
            var attached = new List<string>();
            string created = null;
            foreach (var line in trace.Lines())
            {
                var call = line.Substring(0, line.IndexOf('('));
                var last = line.Substring(line.LastIndexOf(", ") + 2).TrimEnd(')');
                if (call == "ContextCreatePostEffect")
                {
                    created = last;
                }
                else if (call == "ContextAttachPostEffect")
                {
                    if (!types.ContainsKey(last))
                    {
                        types[last] = created;
                    }
                    if (!attached.Contains(last))
                    {
                        attached.Add(last);
                    }
                }
                else if (call == "ContextDetachPostEffect")
                {
                    attached.Remove(last);
                }
            }

            return attached.Select(h => types[h]).ToArray();
        }
    }
}
