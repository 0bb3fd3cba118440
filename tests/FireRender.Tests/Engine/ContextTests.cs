/*
 * Checks context-level behaviour of RprContext. Tracing writes to the trace folder and stops
 * adding to the file once the path is cleared. The context is created on a shader cache folder
 * beneath the default cache path. PrintParameterInfo writes each parameter and its value to the
 * console. The ray cast epsilon follows the camera distance inside fixed bounds and can be reset.
 * Each test runs its own RendererHarness, and the tracing test wraps it in an EngineProbe.Trace.
 */
using System;
using System.IO;
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;
using Xunit;
using static FireRender.Tests.Engine.EngineProbe;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Tracing, the shader cache path, PrintParameterInfo and the ray cast epsilon.
    /// </summary>
    public class ContextTests
    {
        [Fact]
        public void TracingFollowsTheRendererFromTheContextCreatedOnItsShaderCache()
        {
            using (var trace = new EngineProbe.Trace())
            {
                // Creating the Trace sets the context's trace path to its folder.
                Assert.Equal(trace.Folder, RprContext.GetTracePath());
                using (var harness = new RendererHarness())
                {
                    harness.RenderPasses(1);
                    // The cache path comes from the settings stored in the registry and must equal
                    // the default CachePath plus a fixed subfolder.
                    var cache = RprContext.GetShaderCachePath(SettingsData.LoadFromRegistry());
                    Assert.Equal(Path.Combine(new SettingsData().CachePath, "API_10027500"), cache);
                    Assert.True(Directory.Exists(cache));
                    var lines = trace.Lines();
                    // The cache folder must be passed as the last argument of CreateContext.
                    Assert.Contains(lines, l => l.StartsWith("CreateContext(268596480,") && l.EndsWith(", " + cache + ")"));
                    Assert.Contains(lines, l => l.StartsWith("ContextRender("));

                    // Once the trace path is cleared, the file length taken next must not change.
                    RprContext.SetTracePath(null);
                    Assert.Null(RprContext.GetTracePath());
                    var length = new FileInfo(trace.FilePath).Length;
                    harness.Renderer.Restart();
                    // Two RenderComplete messages are expected: one from RenderPasses(1) and one
                    // from this restart.
                    Assert.True(harness.WaitFor<RenderComplete>(c => harness.Received<RenderComplete>().Count == 2));
                    // An unchanged length shows the restarted render traced nothing.
                    Assert.Equal(length, new FileInfo(trace.FilePath).Length);
                }
            }
        }

        [Fact]
        public void PrintParameterInfoPrintsEachParameterOfTheContextWithItsValue()
        {
            using (var harness = new RendererHarness())
            {
                harness.RenderPasses(1);
                var context = harness.Renderer.Context;
                // A string parameter set straight through Rpr must be listed like the built-in
                // ones.
                Rpr.ContextSetParameterString(context.Ptr, "textparameter", "some text");

                var output = new StringWriter();
                var console = Console.Out;
                // Console output is captured into a writer, and the finally block puts the
                // original writer back even if printing throws.
                Console.SetOut(output);
                try
                {
                    context.PrintParameterInfo();
                }
                finally
                {
                    Console.SetOut(console);
                }

                var printed = output.ToString();
                // Each parameter is printed as "name = value", with the values it holds at the
                // time of the call.
                Assert.Contains("aasamples = 1", printed);
                Assert.Contains("imagefilter.mitchell.radius = 1.5", printed);
                Assert.Contains("textparameter = some text", printed);
            }
        }

        [Fact]
        public void RayCastEpsilonGrowsWithCameraDistanceWithinItsBoundsAndResets()
        {
            using (var harness = new RendererHarness())
            {
                var context = harness.Renderer.Context;
                // Applies the distance, or resets when none is given, then reads the context's
                // "raycastepsilon" parameter back.
                float Epsilon(float? distance)
                {
                    if (distance.HasValue)
                    {
                        context.UpdateRayCastEpsilon(distance.Value);
                    }
                    else
                    {
                        context.ResetRayCastEpsilon();
                    }
                    return (float)Parameters(context.Ptr, "raycastepsilon").Single();
                }

                // Worked values: 5000 gives 0.0050005, -100 is held at the lower bound 0.000001,
                // and 20000 at the upper bound 0.01. Reset returns 0.0001. Tolerances shrink with
                // each expected value.
                Assert.Equal(0.0050005f, Epsilon(5000), 1e-7f);
                Assert.Equal(0.000001f, Epsilon(-100), 1e-9f);
                Assert.Equal(0.01f, Epsilon(20000), 1e-7f);
                Assert.Equal(0.0001f, Epsilon(null), 1e-8f);
            }
        }
    }
}
