/*
 * Checks the Matrix conventions the decal, light and mesh code rely on: the right factor of a
 * product applies first, and points take the translation while vectors do not. The cast to float[]
 * matches Matrix4x4Multiply, and translation sits at indices 3, 7 and 11. Rotation axes need not
 * be unit length, the 4×3 form and Inverse round-trip, and a singular matrix throws.
 * SWTriStripInfo turns strips into indexed triangles with one winding.
 */
using FireRender.Types.Data;
using FireRender.Types.Maths;
using Xunit;

namespace FireRender.Tests.Types
{
    /// <summary>
    /// The transform conventions the decal, light and mesh jobs rest on, and the strip to
    /// triangle conversion meshes go through.
    /// </summary>
    public class MathsTests
    {
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.NearlyEquals(expected, actual, 1e-4f), $"expected {expected}, got {actual}");

        [Fact]
        public void OneLayoutForTranslationProductsAndTheArrayForms()
        {
            // The origin moves to (1, 2, 3), then turning 90 degrees about Y maps (x, y, z) to (z,
            // y, −x), giving (3, 2, −1).
            Matrix moveThenTurn = Matrix.RotationByYGenerate(90) * Matrix.Translation(new Vector3(1, 2, 3));
            Near(new Vector3(3, 2, -1), moveThenTurn.TransformPoint(new Vector3(0, 0, 0)));
            // TransformVector skips the translation, so +X only turns, to −Z.
            Near(new Vector3(0, 0, -1), moveThenTurn.TransformVector(new Vector3(1, 0, 0)));
            Assert.Equal((float[])moveThenTurn, Matrix.Matrix4x4Multiply(Matrix.RotationByYGenerate(90), Matrix.Translation(1, 2, 3)));
            // With a null direction, LookAt still places the position at indices 3, 7 and 11.
            float[] placed = Matrix.LookAt(null, new Vector3(1, 2, 3));
            Assert.Equal(new[] { 1f, 2f, 3f }, new[] { placed[3], placed[7], placed[11] });
            Near(new Vector3(1, 0, 0), new Matrix(Matrix.LookAt(new Vector3(1, 0, 0))).TransformVector(Vector3.ZAxis));
            // The axis (0, 2, 0) has length 2, yet it gives the same turn as a Y rotation, so the
            // axis is normalised.
            Near(Matrix.RotationByYGenerate(30).TransformVector(new Vector3(1, 0, 0)),
                Matrix.RotationAxisAngle(new Vector3(0, 2, 0), 30).TransformVector(new Vector3(1, 0, 0)));

            Matrix m = Matrix.Translation(4, -1, 2) * Matrix.RotationAxisAngle(new Vector3(1, 2, 3), 40);
            Assert.Equal(m, Matrix.From4x3(m.To4x3()));
            Assert.NotEqual(m, m.Inverse());
            Near(new Vector3(5, 6, 7), m.Inverse().TransformPoint(m.TransformPoint(new Vector3(5, 6, 7))));
            // A matrix of zeros has no inverse, and Inverse throws InvalidOperationException.
            Assert.Throws<System.InvalidOperationException>(() => new Matrix(new float[16]).Inverse());
        }

        [Fact]
        public void StripsBecomeTrianglesOfOneWinding()
        {
            // A four-vertex strip (a unit square in the XY plane) then a three-vertex strip.
            var vertices = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0, 5, 5, 0, 6, 5, 0, 5, 6, 0 };
            // The counts { 4, 3 } split the 7 vertices into strips of 4 and 3, and the normals
            // array matches the 21 floats.
            var tri = new SWTriStripInfo(vertices, new float[21], null, new[] { 4, 3 });

            int[] indices = tri.RegenerateAllBuffers().BaseIntArray;

            // The second triangle of the first strip is 2, 1, 3 rather than 1, 2, 3, which keeps
            // the winding. The second strip's indices start after the first strip's 4 vertices.
            Assert.Equal(new[] { 0, 1, 2, 2, 1, 3, 4, 5, 6 }, indices);
            Assert.Equal(3, tri.trianglesInIndexBuffer);
            Assert.Equal(7, tri.numVertices);
            for (int t = 0; t < 3; t++)
            {
                Vector3 a = Point(vertices, indices[t * 3]), b = Point(vertices, indices[t * 3 + 1]), c = Point(vertices, indices[t * 3 + 2]);
                // For triangle 2, 1, 3 the edges are (1, −1, 0) and (1, 0, 0), whose cross product
                // has Z = 1, counter-clockwise seen from +Z.
                Assert.True(Vector3.Cross(b - a, c - a).Z > 0);
            }
        }

        /// <summary>
        /// Reads the x, y, z triple of vertex i from the flat array.
        /// </summary>
        private static Vector3 Point(float[] v, int i) => new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2]);
    }
}
