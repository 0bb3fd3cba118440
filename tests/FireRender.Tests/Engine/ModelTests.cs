/*
 * Tests how RprModel turns mesh data into native shapes and how it applies model change events.
 * Each check looks at both the renderer calls recorded by the trace and the opacity AOV pixel read
 * after a render, which is 1 while geometry covers it and 0 when none does. The Changes helper
 * sorts a mixed argument list into one ModelChanges set by type.
 */
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// RprModel.AddMeshData with triangle lists and strips, DeleteShapeGroup and
    /// ModelChanges (visibility, material, transform).
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// The two materials are shared by both tests. Blue's name is later matched by prefix to
        /// find its material node.
        /// </summary>
        private static readonly MaterialData Red = new MaterialData("1", "red", "red plastic", "plastic.p2m", new ColorData(1, 0, 0));
        private static readonly MaterialData Blue = new MaterialData("2", "blue", "blue plastic", "plastic.p2m", new ColorData(0, 0, 1));

        [Fact]
        public void AddMeshDataBuildsListsAndStripsAndDeleteShapeGroupRemovesThem()
        {
            using (var harness = new RendererHarness())
            using (var trace = new EngineProbe.Trace())
            {
                var model = harness.Systems.Model;
                // The strip array holds 7 vertices of 3 floats, enough for the strips of 4 and 3
                // vertices. The 14-float UV array is 7 vertices of 2 floats.
                var strip = new float[21];
                // The opacity AOV is added before the first render so the pixel reads can tell
                // whether geometry is present.
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.OPACITY, true);
                EngineProbe.Render(harness);
                EngineProbe.Render(harness, () =>
                {
                    // Lists and strips, with and without UVs: strips of 4 and 3 vertices give 2 + 1 triangles.
                    model.AddMeshData(Mesh.Triangles(1, "list", "list", 2, Red, rprId: 4, uv: new float[12]));
                    model.AddMeshData(new MeshData(1, groupId: "strip", name: "strip", material: Red,
                        triStripInfo: new SWTriStripInfo(strip, strip, new float[14], new[] { 4, 3 })));
                    model.AddMeshData(new MeshData(2, groupId: "strip", name: "strip-nouv", material: Red,
                        triStripInfo: new SWTriStripInfo(strip, strip, null, new[] { 4, 3 })));
                    model.AddMeshData(new MeshData(3, groupId: "strip", name: "strip-nonormals", material: Red,
                        triStripInfo: new SWTriStripInfo(strip, null, null, new[] { 4, 3 })));
                    model.AddMeshData(Mesh.Triangles(1, "lamp_area_light", "lamp", 1,
                        new MaterialData("3", "lamp", "lamp", "lamp.p2m", new ColorData(1, 1, 1), emission: 1)));
                });
                Assert.Equal(1, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);

                var graph = new NodeGraph(trace);
                // The list shows as 6 vertices and 2 triangles. Each strip shows its 7 vertices
                // and 2 + 1 = 3 triangles, with 0 wherever the UV or normal array was null.
                Assert.Equal(new[] { "[6 6 6 2]", "[7 7 7 3]", "[7 7 0 3]", "[7 0 0 3]", "[3 3 0 1]" },
                    graph.Args("ContextCreateMesh", 2).Select(a => a[1]));
                var list = graph.Named("list");
                var lamp = graph.Named("lamp");
                // The mesh's rprId becomes the shape's object group ID.
                Assert.Equal("4", graph.Last("ShapeSetObjectGroupID", list));
                Assert.All(new[] { list, graph.Named("strip"), graph.Named("strip-nouv"), lamp },
                    shape => Assert.Equal("BLEND", graph.Type(graph.Last("ShapeSetMaterial", shape))));
                // An emissive area light shows to primary rays only and casts no shadow.
                Assert.Equal("False", graph.Last("ShapeSetVisibility", lamp));
                Assert.Equal("True", graph.Last("ShapeSetVisibilityPrimaryOnly", lamp));
                Assert.Equal("False", graph.Last("ShapeSetShadow", lamp));
                // An ordinary shape gets no ShadowSet call at all, so no value is traced for it.
                Assert.Null(graph.Last("ShapeSetShadow", list));

                EngineProbe.Render(harness, () =>
                {
                    // The "strip" group holds three shapes, and "unknown" was never added. That
                    // makes 1 + 3 + 1 = 5 detaches, and deleting the unknown group raises no
                    // RenderError.
                    foreach (var group in new[] { "list", "strip", "lamp_area_light", "unknown" })
                    {
                        harness.Publish(new DeleteShapeGroup(group));
                    }
                });
                Assert.Equal(0, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);
                graph = new NodeGraph(trace);
                Assert.Equal(5, graph.Args("SceneDetachShape", 2).Count());

                // A deleted group's id takes new meshes again.
                EngineProbe.Render(harness, () => model.AddMeshData(Mesh.Triangles(1, "list", "again", 1, null)));
                Assert.Equal(1, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);
                Assert.Empty(harness.Received<RenderError>());
            }
        }

        [Fact]
        public void ModelChangesApplyVisibilityMaterialAndTransform()
        {
            using (var harness = new RendererHarness())
            using (var trace = new EngineProbe.Trace())
            {
                harness.Renderer.AddAovFrameBuffer(Rpr.Aov.OPACITY, true);
                EngineProbe.Render(harness);
                EngineProbe.Render(harness, () => harness.Systems.Model.AddMeshData(Mesh.Triangles(1, "g", "shape", 1, Red)));
                var graph = new NodeGraph(trace);
                var shape = graph.Named("shape");
                // The red material node's handle is kept to show that a hidden shape's material
                // does not change.
                var red = graph.Last("ShapeSetMaterial", shape);

                // Unmodified change sets are ignored.
                EngineProbe.Render(harness, () => harness.Publish(Changes(false, new VisibilityChange("g", false))));
                Assert.Equal(1, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);

                // A hidden shape keeps its new material pending until it is shown again.
                EngineProbe.Render(harness, () => harness.Publish(Changes(true, new VisibilityChange("g", false),
                    new MaterialChange("g", 1, Blue), new MaterialChange("g", 7, Red), new VisibilityChange("other", true))));
                Assert.Equal(0, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);
                graph = new NodeGraph(trace);
                Assert.Equal(red, graph.Last("ShapeSetMaterial", shape));
                // The blue material node was already created, although it is not yet set on the
                // shape.
                var blue = graph.Named("blue plastic_", prefix: true);

                EngineProbe.Render(harness, () => harness.Publish(Changes(true, new VisibilityChange("g", true),
                    new TransformChange("g", Matrix.Translation(1, 2, 3)), new TransformChange("other", Matrix.Identity))));
                Assert.Equal(1, EngineProbe.Pixel(harness, Rpr.Aov.OPACITY).R);
                graph = new NodeGraph(trace);
                Assert.Equal(blue, graph.Last("ShapeSetMaterial", shape));
                // The translation (1, 2, 3) is the last column of a row-major 4x4 matrix. The
                // change for "other" leaves no transform on this shape.
                Assert.Equal(new float[] { 1, 0, 0, 1, 0, 1, 0, 2, 0, 0, 1, 3, 0, 0, 0, 1 },
                    trace.Calls("ShapeSetTransform").Last(c => c.Key == shape).Value);
                Assert.Empty(harness.Received<RenderError>());
            }
        }

        private static ModelChanges Changes(bool modified, params object[] changes)
        {
            // Items are sorted into the set's three lists by type; objects of any other type are
            // dropped.
            var set = new ModelChanges { Modified = modified };
            set.VisibilityChanges.AddRange(changes.OfType<VisibilityChange>());
            set.MaterialChanges.AddRange(changes.OfType<MaterialChange>());
            set.TransformChanges.AddRange(changes.OfType<TransformChange>());
            return set;
        }
    }
}
