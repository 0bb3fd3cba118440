/*
 * Checks how decals become material node chains on the faces they target. Each test instance uses
 * its own temp folder for decal images and the exported scene, and Dispose deletes it. The first
 * test adds meshes, then publishes scene and child decal settings. It rebuilds a NodeGraph from
 * the trace after each render to check which faces get blend nodes wrapping their plain material.
 * It also checks that a group transform moves the UV projection origin and that ExportScene names
 * the chains. Clearing the decals must restore the plain material. The second test checks that a
 * decal with a missing image is skipped, and that DecalSequence grows its containers to the
 * requested index.
 */
using System;
using System.IO;
using FireRender.LANLETRA.RenderEngine.Materials;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using Newtonsoft.Json;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Scene and child decals build decal chains on the faces they target, a group
    /// transform moves them, and ExportScene names the chains with their JSON descriptions.
    /// </summary>
    public class DecalTests : IDisposable
    {
        /// <summary>
        /// Every test mesh uses this material. Its Id keys MaterialWorker.ShaderCache at 259.
        /// </summary>
        private static readonly MaterialData Plastic = new MaterialData("p", "plastic", "plastic", "plastic.p2m", new ColorData(0.5f, 0.5f, 0.5f));

        /// <summary>
        /// The Guid gives each test instance a folder of its own, so parallel or repeated runs do
        /// not share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "decals-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                // Deletion is recursive, so the images and the exported scene go with the folder.
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void DecalsChainOnTargetedFacesFollowTheGroupAndExportNamesThem()
        {
            // A white PNG written into the test folder serves as the decal image.
            var image = Mesh.Png(_folder, 2, System.Drawing.Color.White);
            using (var harness = new RendererHarness())
            using (var trace = new EngineProbe.Trace())
            {
                var model = harness.Systems.Model;
                EngineProbe.Render(harness);
                EngineProbe.Render(harness, () =>
                {
                    // The "logo" decal targets face 1 of "body", so only face1 should get a decal
                    // chain, and face2 must stay plain.
                    model.AddMeshData(Mesh.Triangles(1, "body", "face1", 1, Plastic));
                    model.AddMeshData(Mesh.Triangles(2, "body", "face2", 1, Plastic));
                    model.AddMeshData(Mesh.Triangles(1, "child", "child", 1, Plastic));
                });
                var graph = new NodeGraph(trace);
                // This is the material face1 had before any decal, used as the reference for plain
                // at every later check.
                var plain = graph.Last("ShapeSetMaterial", graph.Named("face1"));

                // A decal on face 1 of "body" (a decal without size is skipped) and an emissive
                // child decal on the whole "child" body.
                var settings = new SceneSettingsData();
                settings.Decals.Decals.Add(Decal("logo", image, "body", 1));
                settings.Decals.Decals.Add(new DecalData(image, AssetLocation.Absolute) { Name = "empty", NormalZ = 1 });
                var child = new SceneSettingsData();
                child.Decals.Decals.Add(Decal("sticker", image, "child"));
                child.Decals.Decals[0].Emissive = 0.5;
                // The child decal arrives in a ChildSettingsChanged message, while the scene
                // decals come from the settings passed to the render.
                EngineProbe.Render(harness, () => harness.Publish(new ChildSettingsChanged(new[] { child })), settings);
                graph = new NodeGraph(trace);
                var logo = graph.Last("ShapeSetMaterial", graph.Named("face1"));
                Assert.Equal("DecalBlendFinal", graph.NameOf(logo));
                // The final blend keeps the plain material as color0 and mixes the decal in by a
                // DecalOpacity weight.
                Assert.Equal(plain, graph.Input(logo, "color0"));
                Assert.Equal("DecalOpacity", graph.NameOf(graph.Input(logo, "weight")));
                Assert.Equal(plain, graph.Last("ShapeSetMaterial", graph.Named("face2")));
                // Follows named inputs from the final blend down to the node that projects the
                // decal onto UVs.
                var uvProject = graph.Follow(logo, "color1", "color", "uv", "color1", "color1");
                Assert.Equal("DecalUvProject", graph.NameOf(uvProject));
                // The origin is the decal position (0.25, 0.5, 0) from the Decal helper, with w =
                // 1.
                MaterialTests.AssertFloats(new[] { 0.25f, 0.5f, 0, 1 }, graph.Floats(uvProject, "origin"));
                var sticker = graph.Last("ShapeSetMaterial", graph.Named("child"));
                Assert.Equal(plain, graph.Input(sticker, "color0"));
                var glow = graph.Input(sticker, "color1");
                Assert.Equal("DecalBlendEmissive", graph.NameOf(glow));
                // An Emissive of 0.5 shows up as 0.25 in the first weight component.
                MaterialTests.AssertFloats(new[] { 0.25f, 0, 0, 0 }, graph.Floats(glow, "weight"));

                // The group moves the decal; the emissive multiplier brightens the emissive one.
                settings.Lighting.EmissiveMultiplier = 2;
                EngineProbe.Render(harness, () => harness.Publish(new ModelChanges
                {
                    Modified = true,
                    TransformChanges = { new TransformChange("body", Matrix.Translation(5, 0, 0)) },
                }), settings);
                graph = new NodeGraph(trace);
                // Translating "body" by 5 on x moves the origin from 0.25 to 5.25.
                MaterialTests.AssertFloats(new[] { 5.25f, 0.5f, 0, 1 }, graph.Floats(uvProject, "origin"));
                // With EmissiveMultiplier at 2, the colour feeding the emissive blend must read
                // (1, 1, 1, 1).
                MaterialTests.AssertFloats(new[] { 1f, 1, 1, 1 }, graph.Floats(graph.Follow(glow, "color1", "color"), "color1"));

                var file = Path.Combine(_folder, "scene.frs");
                harness.Renderer.Context.ExportScene(file);
                // Export renames nodes, so the graph is read again from the trace.
                graph = new NodeGraph(trace);
                var name = graph.NameOf(logo);
                // An exported name is the material's shader description, a colon, then JSON that
                // starts at the first '{'.
                Assert.StartsWith(MaterialWorker.ShaderCache[Plastic.Id].Description + ":", name);
                var description = JsonConvert.DeserializeObject<DecalDescriptions>(name.Substring(name.IndexOf('{'))).Decals;
                Assert.Equal("logo", Assert.Single(description).Name);
                // The exported description carries the moved origin 5.25, not the original 0.25.
                Assert.Equal(5.25f, description[0].OriginX, 4);
                Assert.Contains("\"Name\":\"sticker\"", graph.NameOf(sticker));

                // Without decals the faces get their plain material back.
                EngineProbe.Render(harness, () => harness.Publish(new ChildSettingsChanged(new SceneSettingsData[0])));
                // The trace is read again to check the faces after the decals were cleared.
                graph = new NodeGraph(trace);
                Assert.Equal(plain, graph.Last("ShapeSetMaterial", graph.Named("face1")));
                Assert.Equal(plain, graph.Last("ShapeSetMaterial", graph.Named("child")));
                // No RenderError may have been published during any of these renders.
                Assert.Empty(harness.Received<RenderError>());
            }
        }

        [Fact]
        public void ADecalWithoutItsImageIsSkippedOnEveryPass()
        {
            var image = Mesh.Png(_folder, 2, System.Drawing.Color.White);
            using (var harness = new RendererHarness())
            using (var trace = new EngineProbe.Trace())
            {
                EngineProbe.Render(harness);
                EngineProbe.Render(harness, () => harness.Systems.Model.AddMeshData(Mesh.Triangles(1, "body", "face1", 1, Plastic)));
                var graph = new NodeGraph(trace);
                var plain = graph.Last("ShapeSetMaterial", graph.Named("face1"));

                // The decal whose image is missing passes the plain material on to the next one.
                var settings = new SceneSettingsData();
                // This image file is never created, so the first decal has no image.
                settings.Decals.Decals.Add(Decal("missing", Path.Combine(_folder, "missing.png"), "body", 1));
                settings.Decals.Decals.Add(Decal("logo", image, "body", 1));
                EngineProbe.Render(harness, settings: settings);
                graph = new NodeGraph(trace);
                // The logo blend's color0 is the plain material, not output from the skipped
                // decal.
                Assert.Equal(plain, graph.Input(graph.Last("ShapeSetMaterial", graph.Named("face1")), "color0"));
            }

            // Containers are added up to the index asked for.
            var sequence = new DecalSequence("g", new System.Collections.Generic.List<int>());
            // Asking for index 2 on an empty list must return the very container then stored at
            // index 2.
            Assert.Same(sequence.GetDecalShaders(2), sequence.Decals[2]);
        }

        /// <summary>
        /// Builds a 0.5 by 0.5 decal at (0.25, 0.5) facing +Z, with a body-wide target and then one
        /// target per listed face.
        /// </summary>
        private static DecalData Decal(string name, string image, string body, params int[] faces)
        {
            var decal = new DecalData(image, AssetLocation.Absolute)
            {
                Name = name, PositionX = 0.25, PositionY = 0.5, NormalZ = 1, Width = 0.5, Height = 0.5,
            };
            var tracker = new BodyTracker { Uid = body };
            decal.AddTarget("component", tracker, body, Matrix.Identity);
            foreach (var face in faces)
            {
                // With faces given, the test expects only those faces to receive the decal (face2
                // stays plain). With no faces, as for "sticker", the whole body does.
                decal.AddTarget("component", tracker, body, face, Matrix.Identity);
            }
            return decal;
        }
    }
}
