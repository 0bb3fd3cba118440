/*
 * Holds a named, ordered list of shapes that can be added or removed one at a time; ShaderInfo
 * keys these groups by id and moves meshes between them.
 */
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Shapes;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class MeshGroup
    {
        public string Id { get; }
        public List<RprShape> Meshes { get; } = new List<RprShape>();

        public MeshGroup(string groupId)
        {
            Id = groupId;
        }

        public void AddMesh(RprShape mesh)
        {
            Meshes.Add(mesh);
        }

        public void RemoveMesh(RprShape mesh)
        {
            // Only the first matching entry is taken out, and a shape that is not in the list
            // leaves it unchanged.
            Meshes.Remove(mesh);
        }
    }
}
