using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
    /// Job 5: LightsChanged builds directional, point and spot lights; view-independent lights
    /// follow the view camera.
    /// </summary>
    public class LightTests
    {
        [Fact]
        public void LightsChangedBuildsEachLightTypeAndReplacesTheOldOnes()
        {
            using (var harness = new RendererHarness())
            {
                // Radiant power: directional 2 x intensity, point 0.002 x, spot 0.02 x; ambient is skipped.
                EngineProbe.Render(harness, () => harness.Publish(new LightsChanged(new[]
                {
                    Light(LightTypes.Environment, 1, new Color(1, 0, 0, 1)),
                    Light(LightTypes.Point, 100, new Color(0, 1, 0, 1)),
                    Light(LightTypes.Spot, 100, new Color(0, 0, 1, 1)),
                    Light(LightTypes.Ambient, 100, new Color(1, 1, 1, 1)),
                })));
                EngineProbe.AssertRgb(2, 0.2f, 2, EngineProbe.Pixel(harness, Rpr.Aov.COLOR));

                EngineProbe.Render(harness, () => harness.Publish(new LightsChanged(new[] { Light(LightTypes.Point, 50, new Color(1, 1, 1, 1)) })));
                EngineProbe.AssertRgb(0.1f, 0.1f, 0.1f, EngineProbe.Pixel(harness, Rpr.Aov.COLOR));
            }
        }

        [Fact]
        public void ViewIndependentLightsFollowTheViewCameraOnceItRests()
        {
            using (var trace = new EngineProbe.Trace())
            using (var harness = new RendererHarness())
            {
                var cameras = harness.Systems.Cameras;
                // The view turned 90 degrees about Y and raised by 5: its inverse maps (1, 0, 0) to (0, -5, 1).
                var turned = View(Matrix.Translation(0, 5, 0) * Matrix.RotationByYGenerate(90), 5);
                var x = new Vector3(1, 0, 0);
                EngineProbe.Render(harness, () =>
                {
                    cameras.ViewCamera.SetData(turned);
                    harness.Publish(new LightsChanged(new[]
                    {
                        Light(LightTypes.Point, 1, new Color(1, 1, 1, 1), x, viewIndependent: true),
                        Light(LightTypes.Spot, 1, new Color(1, 1, 1, 1), x, x, viewIndependent: true),
                        Light(LightTypes.Environment, 1, new Color(1, 1, 1, 1), direction: x, viewIndependent: true),
                        Light(LightTypes.Point, 1, new Color(1, 1, 1, 1), x),
                    }));
                });
                var transforms = LastTransforms(trace, 4);
                AssertVector(0, -5, 1, transforms[0], 3, 7, 11);
                AssertVector(0, -5, 1, transforms[1], 3, 7, 11);
                AssertVector(0, 0, 1, transforms[1], 2, 6, 10);
                // A directional light's Z axis points against its direction.
                AssertVector(0, 0, -1, transforms[2], 2, 6, 10);
                AssertVector(1, 0, 0, transforms[3], 3, 7, 11);

                // While the camera moves the lights stay; when it rests they follow.
                EngineProbe.Render(harness, () =>
                {
                    cameras.ViewCamera.Moving = true;
                    cameras.ViewCamera.SetData(View(Matrix.Identity, 5));
                });
                AssertVector(0, -5, 1, LastTransforms(trace, 4)[0], 3, 7, 11);
                EngineProbe.Render(harness, () => cameras.ViewCamera.Moving = false);
                AssertVector(1, 0, 0, LastTransforms(trace, 4)[0], 3, 7, 11);

                // The orbit camera doesn't move them: they keep the view camera's last view.
                EngineProbe.Render(harness, () =>
                {
                    cameras.ActivateOrbitCamera();
                    cameras.OrbitCamera.SetData(turned);
                });
                AssertVector(1, 0, 0, LastTransforms(trace, 4)[0], 3, 7, 11);
            }
        }

        internal static LightData Light(LightTypes type, float intensity, Color color, Vector3 position = default(Vector3),
            Vector3 direction = default(Vector3), bool viewIndependent = false)
        {
            return new LightData
            {
                Type = type, Intensity = intensity, Color = color, Position = position,
                Direction = direction, Angle = 0.5f, IsViewIndependent = viewIndependent,
            };
        }

        internal static ViewData View(Matrix orientation, float height)
        {
            return new ViewData
            {
                Position = new Vector3(0, height, 0), Direction = new Vector3(0, 0, -1), UpDirection = Vector3.YAxis,
                IsPerspective = true, SensorSizeWidth = 36, SensorSizeHeight = 24, FocalDistance = 1,
                Orientation = orientation,
            };
        }

        private static List<float[]> LastTransforms(EngineProbe.Trace trace, int count)
        {
            var all = trace.Calls("LightSetTransform").Select(c => c.Value).ToList();
            return all.Skip(all.Count - count).ToList();
        }

        private static void AssertVector(float x, float y, float z, float[] matrix, int i, int j, int k)
        {
            Assert.Equal(new[] { x, y, z }, new[] { matrix[i], matrix[j], matrix[k] }, new EngineProbe.Near());
        }
    }

    /// <summary>
    /// What the engine hands the renderer, read the way a caller reads it: pixels through
    /// Acquire and calls through the renderer's trace.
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
            harness.Systems.FrameBuffers.Acquire(a =>
            {
                using (var data = a.GetAovData128(aov))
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
        /// Turns the renderer's tracing on into a fresh folder, and off again when disposed.
        /// </summary>
        public sealed class Trace : IDisposable
        {
            private readonly string _folder = Path.Combine(Path.GetTempPath(), "trace-" + Guid.NewGuid().ToString("N"));

            public Trace()
            {
                RprContext.SetTracePath(_folder);
            }

            public string[] Lines()
            {
                var file = Path.Combine(_folder, "trace.txt");
                return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            }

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
                Directory.Delete(_folder, true);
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
}
