using System.Collections.Generic;
using System.Linq;

namespace FireRender.Types.Data
{
    /// <summary>
    /// A mesh as triangle strips, with field names as the CAD host hands them over. Vertex,
    /// normal and texture coordinate floats (3, 3 and 2 per vertex) hold the strips one after
    /// another; strip i has vertexStripVertexCounts[i] vertices starting at vertex
    /// vertexStripVertexDataOffsets[i].
    /// </summary>
    public class SWTriStripInfo
    {
        public class FloatBuffer
        {
            public float[] Floats;

            public FloatBuffer(float[] floats)
            {
                Floats = floats;
            }
        }

        public class IndexBuffer
        {
            public int[] BaseIntArray;
        }

        public FloatBuffer vertices;
        public FloatBuffer normals;
        public FloatBuffer texcoords;
        public int numVertices;
        public int[] vertexStripVertexCounts;
        public int[] vertexStripVertexDataOffsets;
        public int trianglesInIndexBuffer;

        /// <summary>
        /// Strips stored back to back from vertex 0; texcoords may be null.
        /// </summary>
        public SWTriStripInfo(float[] vertices, float[] normals, float[] texcoords, int[] stripVertexCounts)
        {
            this.vertices = new FloatBuffer(vertices);
            this.normals = new FloatBuffer(normals);
            this.texcoords = texcoords == null ? null : new FloatBuffer(texcoords);
            numVertices = vertices.Length / 3;
            vertexStripVertexCounts = stripVertexCounts;
            vertexStripVertexDataOffsets = new int[stripVertexCounts.Length];
            for (int i = 1; i < stripVertexCounts.Length; i++)
            {
                vertexStripVertexDataOffsets[i] = vertexStripVertexDataOffsets[i - 1] + stripVertexCounts[i - 1];
            }
        }

        /// <summary>
        /// Turns the strips into a triangle list of vertex indices, three per triangle, and sets
        /// trianglesInIndexBuffer. A strip of n vertices gives n - 2 triangles; every second one
        /// takes its first two vertices swapped so that all keep the winding of the first.
        /// </summary>
        public IndexBuffer RegenerateAllBuffers()
        {
            var indices = new List<int>();
            for (int strip = 0; strip < vertexStripVertexCounts.Length; strip++)
            {
                int first = vertexStripVertexDataOffsets[strip];
                for (int k = 0; k + 2 < vertexStripVertexCounts[strip]; k++)
                {
                    int v = first + k;
                    indices.AddRange(k % 2 == 0 ? new[] { v, v + 1, v + 2 } : new[] { v + 1, v, v + 2 });
                }
            }

            trianglesInIndexBuffer = indices.Count / 3;
            return new IndexBuffer { BaseIntArray = indices.ToArray() };
        }
    }
}
