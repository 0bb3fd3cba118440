/*
 * Checks DecalData and DecalsData: adding and removing body and face targets, refreshing body
 * trackers from an IBodyTrackerSource, mapping a decal onto a moved body, keeping a transform
 * through the 4×3 form and JSON, finding changed decals and serialising descriptions.
 * RenamingSource rewrites each tracker's Uid as parent/uid, so a tracker update shows up in the
 * target's Id. Every tracker comes from Tracker, whose parent is "C".
 */
using System.Linq;
using FireRender.Types.Data;
using FireRender.Types.Maths;
using Newtonsoft.Json;
using Xunit;

namespace FireRender.Tests.Types
{
    /// <summary>
    /// Decals applied to bodies and faces, followed as bodies move and are re-identified.
    /// </summary>
    public class DecalTests
    {
        private class RenamingSource : IBodyTrackerSource
        {
            public void UpdateBodyTracker(BodyTracker tracker) => tracker.Uid = tracker.ParentUid + "/" + tracker.Uid;
        }

        private static BodyTracker Tracker(string uid) => new BodyTracker { Uid = uid, ParentUid = "C" };

        [Fact]
        public void TargetsAndFacesAreAddedAndRemoved()
        {
            var decal = new DecalData();
            // A whole-body target is accepted once; a repeat and a tracker with no Uid both return
            // false.
            Assert.True(decal.AddTarget("C", Tracker("B1"), "Body1", Matrix.Identity));
            Assert.False(decal.AddTarget("C", Tracker("B1"), "Body1", Matrix.Identity));
            Assert.False(decal.AddTarget("C", new BodyTracker(), "NoId", Matrix.Identity));
            // Face targets of one body are added face by face, and a repeated face returns false.
            Assert.True(decal.AddTarget("C", Tracker("B2"), "Body2", 4, Matrix.Translation(1, 0, 0)));
            Assert.True(decal.AddTarget("C", Tracker("B2"), "Body2", 5, Matrix.Identity));
            Assert.False(decal.AddTarget("C", Tracker("B2"), "Body2", 5, Matrix.Identity));

            // B1 was added without a face, so any face index, here 99, counts as applied.
            Assert.True(decal.IsAppliedToFace("B1", 99));
            Assert.True(decal.IsAppliedToFace("B2", 4));
            Assert.False(decal.IsAppliedToFace("B2", 6));
            Assert.False(decal.IsAppliedToFace("B3", 4));
            // A second body of the same component keeps the component's first transform.
            Assert.Equal(Matrix.Identity, decal.GetTarget("B2").Transform.Matrix);

            // Removing face 4 keeps face 5, and removing the last face removes the body's target.
            decal.RemoveTarget("B2", 4);
            Assert.True(decal.HasTarget("B2", 5));
            decal.RemoveTarget("B2", 5);
            Assert.False(decal.HasTarget("B2"));
            // Without a face index the whole body target goes.
            decal.RemoveTarget("B1");
            Assert.Empty(decal.Targets);
        }

        [Fact]
        public void BodyTrackersComeFromTheCallersSource()
        {
            var decals = new DecalsData();
            decals.Decals.Add(new DecalData());
            decals.Decals[0].AddTarget("C", Tracker("B1"), "Body1", 2, Matrix.Identity);
            decals.Decals[0].Targets[0].Tracker.Uid = null;

            decals.UpdateBodyTrackers(new RenamingSource());

            DecalTarget target = decals.Decals[0].Targets[0];
            // Both the target Id and the face lookup follow the renamed tracker.
            Assert.Equal("C/B1", target.Id);
            Assert.Equal(new BodyTracker { Uid = "C/B1", ParentUid = "C" }, target.Tracker);
            Assert.True(decals.Decals[0].IsAppliedToFace("C/B1", 2));
        }

        [Fact]
        public void MappingFollowsABodyMovedSincePlacement()
        {
            // The decal sits at (1, 0, 0) facing +X, with offset 2 along X and a 90 degree angle.
            var decal = new DecalData { PositionX = 1, PositionY = 0, PositionZ = 0, NormalX = 1, OffsetX = 2, Angle = 90, Width = 1, Height = 1 };
            // The body was at translation (1, 0, 0) when the decal was placed.
            decal.AddTarget("C", Tracker("B"), "Body", Matrix.Translation(1, 0, 0));

            // The right factor applies first, so the body turns 90 degrees about Y and is then
            // moved up by 5.
            Matrix moved = Matrix.Translation(0, 5, 0) * Matrix.RotationByYGenerate(90);
            DecalMapping mapping = decal.GetTarget("B").GetMapping(decal, moved);

            // Body space: the decal sits at the body origin facing +X; rotating 90 degrees about
            // Y turns +X to -Z, and the body now sits at (0, 5, 0). The 90 degree decal angle turns
            // the tangent and the offset a quarter turn.
            Assert.True(Vector3.NearlyEquals(new Vector3(0, 5, 0), mapping.Position, 1e-5f));
            Assert.True(Vector3.NearlyEquals(new Vector3(0, 0, -1), mapping.Normal, 1e-5f));
            Assert.True(Vector3.NearlyEquals(new Vector3(0, -1, 0), mapping.Tangent, 1e-5f));
            // The offset keeps its length of 2 after the quarter turn.
            Assert.True(Vector3.NearlyEquals(new Vector3(0, -2, 0), mapping.Offset, 1e-5f));
        }

        [Fact]
        public void TransformSurvivesTheFourByThreeFormAndJson()
        {
            Matrix m = Matrix.Translation(1, 2, 3) * Matrix.RotationAxisAngle(new Vector3(1, 1, 0), 30);
            var transform = new DecalTransform(m);
            // M is row-major 4×3, so the translation sits at the end of each row, at indices 3, 7
            // and 11.
            Assert.Equal(new[] { 1f, 2f, 3f }, new[] { transform.M[3], transform.M[7], transform.M[11] });
            Assert.Equal(m, Matrix.From4x3(transform.M));
            // A transform made without a matrix is the identity.
            Assert.Equal(Matrix.Identity, new DecalTransform().Matrix);

            var decals = new DecalsData();
            decals.Decals.Add(new DecalData("a.png", AssetLocation.ModelDirectory) { Name = "d", Width = 2 });
            decals.Decals[0].AddTarget("C", Tracker("B"), "Body", 3, m);
            // A serialise and deserialise round trip must keep the decal equal and the target's
            // matrix exact.
            var loaded = JsonConvert.DeserializeObject<DecalsData>(JsonConvert.SerializeObject(decals));
            Assert.True(loaded.Equals(decals));
            Assert.Equal(m, loaded.Decals[0].Targets[0].Transform.Matrix);
        }

        [Fact]
        public void ChangesAreFoundByPositionAndRenderEqualsIgnoresNames()
        {
            var before = new DecalsData();
            before.Decals.Add(new DecalData { Name = "a" });
            before.Decals.Add(new DecalData { Name = "b" });
            // The copy is separate: renaming its first decal leaves before unchanged, which is why
            // Equals is false below.
            var after = new DecalsData(before);
            after.Decals[0].Name = "renamed";
            Assert.True(after.RenderEquals(before));
            Assert.False(after.Equals(before));
            // GetChanged pairs decals by index and reports a rename, even though RenderEquals
            // ignores it.
            Assert.Equal(new[] { after.Decals[0] }, after.GetChanged(before));

            after.Decals[1].Opacity = 0.3;
            Assert.False(after.RenderEquals(before));
            // Both decals now differ from their counterparts, so both are reported.
            Assert.Equal(2, after.GetChanged(before).Count);
            after.Decals.RemoveAt(1);
            // A missing decal also makes RenderEquals false.
            Assert.False(after.RenderEquals(before));
        }

        [Fact]
        public void DescriptionsSerialiseInOrder()
        {
            var descriptions = new DecalDescriptions();
            descriptions.AddDescription(new DecalDescription { Name = "first", ScaleX = 2 });
            descriptions.AddDescription(new DecalDescription { Name = "second" });

            var json = Newtonsoft.Json.Linq.JObject.Parse(descriptions.ToJson());
            // Descriptions keep the order they were added in.
            Assert.Equal(new[] { "first", "second" }, json["Decals"].Select(d => (string)d["Name"]));
            Assert.Equal(2f, (float)json["Decals"][0]["ScaleX"]);
        }
    }
}
