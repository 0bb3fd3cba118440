/*
 * Publishes lights through LightsChanged and checks the result two ways: by the first COLOR pixel,
 * which scales with each light type's intensity, and by the transforms the renderer's trace
 * records for each light. Each step goes through EngineProbe.Render, which stops the render,
 * applies the change and renders two fresh passes, so the pixel read afterwards belongs to that
 * change. LastTransforms takes the final LightSetTransform calls. AssertVector picks three entries
 * of the traced 4x4 list: 3, 7 and 11 for a position, and 2, 6 and 10 for the Z axis.
 */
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
    /// LightsChanged builds directional, point and spot lights; view-independent lights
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
                // Red is 1 x 2 = 2 from the directional light, green is 100 x 0.002 = 0.2 from the
                // point light and blue is 100 x 0.02 = 2 from the spot light; the ambient light's
                // white 100 would otherwise show in all three channels.
                EngineProbe.AssertRgb(2, 0.2f, 2, EngineProbe.Pixel(harness, Rpr.Aov.COLOR));

                EngineProbe.Render(harness, () => harness.Publish(new LightsChanged(new[] { Light(LightTypes.Point, 50, new Color(1, 1, 1, 1)) })));
                // A single white point light of 50 gives 0.1 in each channel, which also shows
                // that the earlier lights were replaced rather than added to.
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
                // The last four transforms follow the order in which the lights were published:
                // three view-independent lights, then the ordinary point light, which stays at (1,
                // 0, 0).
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
                // While the camera is moving, the first light keeps the turned view's position (0,
                // -5, 1).
                AssertVector(0, -5, 1, LastTransforms(trace, 4)[0], 3, 7, 11);
                EngineProbe.Render(harness, () => cameras.ViewCamera.Moving = false);
                // Once the camera rests, the first light follows the identity-oriented view back
                // to (1, 0, 0).
                AssertVector(1, 0, 0, LastTransforms(trace, 4)[0], 3, 7, 11);

                // The orbit camera doesn't move them: they keep the view camera's last view.
                EngineProbe.Render(harness, () =>
                {
                    cameras.ActivateOrbitCamera();
                    cameras.OrbitCamera.SetData(turned);
                });
                // Changes to the orbit camera leave the light where the view camera last put it.
                AssertVector(1, 0, 0, LastTransforms(trace, 4)[0], 3, 7, 11);
            }
        }

        /// <summary>
        /// Every light gets the angle 0.5, and position and direction default to zero vectors.
        /// </summary>
        internal static LightData Light(LightTypes type, float intensity, Color color, Vector3 position = default(Vector3),
            Vector3 direction = default(Vector3), bool viewIndependent = false)
        {
            return new LightData
            {
                Type = type, Intensity = intensity, Color = color, Position = position,
                Direction = direction, Angle = 0.5f, IsViewIndependent = viewIndependent,
            };
        }

        /// <summary>
        /// A perspective view looking down -z from the given height above the origin; FloorTests
        /// also uses it to put the camera above or below the floor.
        /// </summary>
        internal static ViewData View(Matrix orientation, float height)
        {
            return new ViewData
            {
                Position = new Vector3(0, height, 0), Direction = new Vector3(0, 0, -1), UpDirection = Vector3.YAxis,
                IsPerspective = true, SensorSizeWidth = 36, SensorSizeHeight = 24, FocalDistance = 1,
                Orientation = orientation,
            };
        }

        /// <summary>
        /// When fewer than count calls were traced, Skip gets a negative number and returns all of
        /// them.
        /// </summary>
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
}
