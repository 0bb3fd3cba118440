/*
 * Checks that scene data compares and hashes by value. Mesh and environment data built from equal
 * arrays are equal even with different ids. Two lights that differ in name, view independence and
 * a millionth of intensity are still equal. ColorData survives a round trip through the maths
 * Color.
 */
using System.Collections.Generic;
using FireRender.Types;
using FireRender.Types.Data;
using FireRender.Types.Maths;
using Xunit;

namespace FireRender.Tests.Types
{
    /// <summary>
    /// The scene data the engine compares and keys: equal values hash alike, and colours keep
    /// their range through the maths colour.
    /// </summary>
    public class DataEqualityTests
    {
        [Fact]
        public void EqualDataHashesAlike()
        {
            MeshData Mesh(int id) => new MeshData(id, vertices: new float[] { 0, 1, 2 }, normals: new float[] { 0, 0, 1 }, uV: new float[] { 0.5f, 1 });
            // Ids 1 and 2 differ, yet the meshes are equal, so the id takes no part in equality.
            Assert.Equal(Mesh(1), Mesh(2));
            Assert.Equal(Mesh(1).GetHashCode(), Mesh(2).GetHashCode());

            var first = new EnvironmentData(new List<MeshData> { Mesh(1) }, null);
            var second = new EnvironmentData(new List<MeshData> { Mesh(1) }, null);
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());

            var lamp = new LightData { Type = LightTypes.Point, Intensity = 1, Name = "lamp" };
            var near = new LightData { Type = LightTypes.Point, Intensity = 1.000001f, Name = "other", IsViewIndependent = true };
            // The name, the IsViewIndependent flag and an intensity gap of 0.000001 all differ,
            // yet the lights are equal and hash alike.
            Assert.Equal(lamp, near);
            Assert.Equal(lamp.GetHashCode(), near.GetHashCode());
        }

        [Fact]
        public void ColoursKeepTheirRangeThroughTheMathsColour()
        {
            var color = new ColorData(0.5f, 0.25f, 1, 1);
            Assert.Equal(new Color(0.5f, 0.25f, 1, 1), color.ToColor());
            // Converting back from Color gives an equal ColorData, so no component is rescaled on
            // the way.
            Assert.Equal(color, new ColorData(color.ToColor()));
        }
    }
}
