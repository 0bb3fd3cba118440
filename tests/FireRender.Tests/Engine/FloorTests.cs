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
    /// EnvironmentChanged builds the shadow and reflection planes, floor settings update
    /// them, and they hide while the camera is below the floor.
    /// </summary>
    public class FloorTests : IDisposable
    {
        private readonly DeviceTests.DeviceProbe _devices = new DeviceTests.DeviceProbe();

        /// <summary>
        /// The shadow plane is built on GPU contexts only, so the tests render on a GPU.
        /// </summary>
        public FloorTests()
        {
            _devices.Start(new[] { "Test Pro W1" });
            _devices.CreationFlag(RenderType.SingleGPU);
        }

        public void Dispose() => _devices.RestoreSettings();

        [Fact]
        public void ACpuContextBuildsNoShadowPlane()
        {
            // A GPU choice whose device is gone falls back to the CPU when the context is created.
            var settings = SettingsData.LoadFromRegistry();
            settings.RenderingType = RenderType.GPU5;
            SettingsData.WriteToRegistry(settings);
            using (var trace = new EngineProbe.Trace())
            using (var harness = BuildFloor())
            {
                Assert.True(harness.Renderer.IsUsingCpu);
                Assert.Single(trace.Lines(), l => l.StartsWith("ContextCreateMesh("));
            }
        }

        [Fact]
        public void EnvironmentChangedBuildsThePlanesAndFloorSettingsUpdateThem()
        {
            using (var trace = new EngineProbe.Trace())
            using (var harness = BuildFloor())
            {
                // Default settings: shadow weight 0.5 x 0.5, reflection weight 1.
                Assert.Equal(1, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);
                Assert.EndsWith("color1, [0.25 0.25 0.25 0.25])", trace.Lines().Last(l => l.Contains(", color1, [")));
                Assert.EndsWith("weight, [1 1 1 1])", trace.Lines().Last(l => l.Contains(", weight, [")));

                EngineProbe.Render(harness, settings: Floor(0.8, 0.3, 0.2));
                Assert.EndsWith("color1, [0.4 0.4 0.4 1])", trace.Lines().Last(l => l.Contains(", color1, [")));
                Assert.EndsWith("weight, [0.3 0.3 0.3 1])", trace.Lines().Last(l => l.Contains(", weight, [")));
                Assert.EndsWith("roughness, [0.2 0.2 0.2 1])", trace.Lines().Last(l => l.Contains(", roughness, [")));

                // Zero intensities take both planes out of the scene; the defaults bring them back.
                EngineProbe.Render(harness, settings: Floor(0, 0, 0));
                Assert.Equal(0, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);
                EngineProbe.Render(harness);
                Assert.Equal(1, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);
            }
        }

        [Fact]
        public void PlanesHideWhileTheRestingCameraIsBelowTheFloor()
        {
            using (var trace = new EngineProbe.Trace())
            using (var harness = BuildFloor())
            {
                var camera = harness.Systems.Cameras.ViewCamera;
                Assert.Equal(new[] { true, true }, PlanesHidden(trace, () => Move(harness, -1)));
                Assert.Equal(new[] { false, false }, PlanesHidden(trace, () => Move(harness, 1)));

                // A moving camera keeps the floor in view; it hides once the camera rests below.
                EngineProbe.Render(harness, () => camera.Moving = true);
                Assert.Empty(PlanesHidden(trace, () => Move(harness, -1)));
                Assert.Equal(new[] { true, true }, PlanesHidden(trace, () => EngineProbe.Render(harness, () => camera.Moving = false)));

                // Planes rebuilt while the camera is below start hidden too.
                Assert.Equal(new[] { true, true }, PlanesHidden(trace, () => BuildPlanes(harness)));
            }
        }

        /// <summary>
        /// A harness with an OPACITY buffer whose scene holds a floor at height 0.
        /// </summary>
        private static RendererHarness BuildFloor()
        {
            var harness = new RendererHarness();
            harness.Renderer.AddAovFrameBuffer(Rpr.Aov.OPACITY, true);
            // Settings come first: the planes read them when they are built.
            EngineProbe.Render(harness);
            BuildPlanes(harness);
            return harness;
        }

        private static void BuildPlanes(RendererHarness harness)
        {
            var floor = new FloorData { Normal = Vector3.YAxis, NormalOrigin = new Vector3(0, 0, 0), Basis = Matrix.Identity };
            EngineProbe.Render(harness, () => harness.Publish(new EnvironmentChanged(floor, new List<MeshData>
            {
                Plane(1, isShadow: true),
                Plane(2, isShadow: false),
            })));
        }

        private static MeshData Plane(int id, bool isShadow)
        {
            var vertices = new float[] { -1, 0, -1, 1, 0, -1, 1, 0, 1, -1, 0, -1, 1, 0, 1, -1, 0, 1 };
            var normals = Enumerable.Repeat(new float[] { 0, 1, 0 }, 6).SelectMany(n => n).ToArray();
            return new MeshData(id, name: "floor" + id, vertices: vertices, normals: normals,
                isFloorShadow: isShadow, isFloorReflection: !isShadow);
        }

        private static SceneSettingsData Floor(double shadow, double reflection, double roughness)
        {
            var settings = new SceneSettingsData();
            settings.Floor = new FloorSettingsData { ShadowIntensity = shadow, ReflectionIntensity = reflection, Roughness = roughness };
            return settings;
        }

        private static void Move(RendererHarness harness, float height)
        {
            EngineProbe.Render(harness, () => harness.Systems.Cameras.ViewCamera.SetData(LightTests.View(Matrix.Identity, height)));
        }

        /// <summary>
        /// Whether each transform that the step sets on shapes moves them a million units down.
        /// </summary>
        private static bool[] PlanesHidden(EngineProbe.Trace trace, Action step)
        {
            var before = trace.Calls("ShapeSetTransform").Count;
            step();
            return trace.Calls("ShapeSetTransform").Skip(before).Select(t => t.Value[7] == -1000000).ToArray();
        }
    }
}
