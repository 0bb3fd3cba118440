/*
 * Checks that camera data reaches the scene only through whichever camera is active, and that a
 * moving camera switches rendering to smaller interactive buffers. Each step runs one render
 * through EngineProbe.Render with an action applied first. It then checks two things: the
 * RprCameraChanged messages the harness received, and the traced native calls. AssertSceneCamera
 * ties a camera to the trace: the last SceneSetCamera call must name its pointer, and its last
 * CameraLookAt call must carry the expected position and target.
 */
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Cameras;
using FireRender.Types.Data;
using FireRender.Types.Maths;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// View and orbit camera activation, a moving camera renders in interactive mode,
    /// RprCameraChanged.
    /// </summary>
    public class CameraTests
    {
        [Fact]
        public void ViewDataReachesTheSceneThroughTheActiveCamera()
        {
            using (var trace = new EngineProbe.Trace())
            using (var harness = new RendererHarness())
            {
                var cameras = harness.Systems.Cameras;
                // A view built with 2 comes out as position (0, 2, 0) and target (0, 2, -1) in the
                // lookAt checked at 27.
                var view = LightTests.View(Matrix.Identity, 2);
                view.IsPerspective = false;
                EngineProbe.Render(harness, () => cameras.ViewCamera.SetData(view));
                Assert.Same(cameras.ViewCamera, harness.Received<RprCameraChanged>().Single().Camera);
                AssertSceneCamera(trace, cameras.ViewCamera, 0, 2, 0, 0, 2, -1);
                // Turning IsPerspective off must show up as the last CameraSetMode call for this
                // camera's pointer ending in the orthographic mode.
                Assert.EndsWith("ORTHOGRAPHIC)", trace.Lines().Last(l => l.StartsWith($"CameraSetMode({cameras.ViewCamera.Ptr},")));

                EngineProbe.Render(harness, () =>
                {
                    cameras.ActivateOrbitCamera();
                    cameras.OrbitCamera.SetData(LightTests.View(Matrix.Identity, 3));
                    // The resting view camera takes new data without reporting it.
                    cameras.ViewCamera.SetData(LightTests.View(Matrix.Identity, 4));
                });
                Assert.All(harness.Received<RprCameraChanged>(), m => Assert.Same(cameras.OrbitCamera, m.Camera));
                // The orbit camera is now the scene camera, carrying the data given at 33.
                AssertSceneCamera(trace, cameras.OrbitCamera, 0, 3, 0, 0, 3, -1);

                EngineProbe.Render(harness, () => cameras.ActivateViewCamera());
                Assert.Same(cameras.ViewCamera, harness.Received<RprCameraChanged>().Single().Camera);
                // Reactivating the view camera brings in the data set at 35 while it was resting.
                AssertSceneCamera(trace, cameras.ViewCamera, 0, 4, 0, 0, 4, -1);
            }
        }

        [Fact]
        public void MovingCameraRendersInInteractiveMode()
        {
            using (var harness = new RendererHarness())
            {
                var camera = harness.Systems.Cameras.ActiveCamera;
                EngineProbe.Render(harness);
                // Item1 is the colour buffer width: 800 in normal mode.
                Assert.Equal(800, EngineProbe.ColorSize(harness).Item1);

                // Interactive buffers are 400 pixels wide.
                EngineProbe.Render(harness, () => camera.Moving = true);
                Assert.Same(camera, harness.Received<RprCameraChanged>().Single().Camera);
                Assert.Equal(400, EngineProbe.ColorSize(harness).Item1);
                // The interactive render must still complete at least one iteration.
                Assert.NotEmpty(harness.Received<FireRender.Types.Events.IterationComplete>());

                EngineProbe.Render(harness, () => camera.Moving = false);
                // Stopping the camera restores the full 800-pixel width.
                Assert.Equal(800, EngineProbe.ColorSize(harness).Item1);
            }
        }

        private static void AssertSceneCamera(EngineProbe.Trace trace, RprCamera camera, params float[] positionAndTarget)
        {
            // The camera pointer must be the last space-separated token of the latest
            // SceneSetCamera line, followed by its closing bracket.
            Assert.Equal($"{camera.Ptr})", trace.Lines().Last(l => l.StartsWith("SceneSetCamera(")).Split(' ').Last());
            // Calls are keyed by their first argument, so this picks the latest CameraLookAt made
            // on this camera.
            var lookAt = trace.Calls("CameraLookAt").Last(c => c.Key == camera.Ptr.ToString()).Value;
            // Only the first six values (position, then target) are compared, within
            // EngineProbe.Near's tolerance.
            Assert.Equal(positionAndTarget, lookAt.Take(6), new EngineProbe.Near());
        }
    }
}
