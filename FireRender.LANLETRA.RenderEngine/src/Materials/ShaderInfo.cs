/*
 * Keeps one shader's handle and metadata together with its mesh groups, which are keyed by group
 * id. AddMesh keeps each mesh in a single group by working with a caller-owned reverse index from
 * mesh to group.
 */
using System;
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Shapes;
using FireRender.Types.Data;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class ShaderInfo
    {
        public IntPtr Shader { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public MaterialData Data { get; set; }
        public string Description { get; set; }
        public Dictionary<string, MeshGroup> MeshGroups { get; } = new Dictionary<string, MeshGroup>();
        public Dictionary<string, DecalSequence> DecalSequences = new Dictionary<string, DecalSequence>();

        // allMeshGroups: key = mesh
        public MeshGroup AddMesh(RprShape mesh, string groupId, Dictionary<RprShape, MeshGroup> allMeshGroups)
        {
            // Remove the mesh from whatever group it's in
            if (allMeshGroups.TryGetValue(mesh, out var meshGroup))
            {
                // The reverse index can point at a group owned by another ShaderInfo, so the mesh
                // leaves that group too. The old group stays in its owner's dictionary even when
                // it becomes empty.
                meshGroup.RemoveMesh(mesh);
                allMeshGroups.Remove(mesh);
            }

            // Add the mesh to the new group
            if (!MeshGroups.TryGetValue(groupId, out meshGroup))
            {
                // Add a new group if necessary
                meshGroup = new MeshGroup(groupId);
                MeshGroups.Add(groupId, meshGroup);
            }
            meshGroup.AddMesh(mesh);

            // The earlier Remove is what lets this Add succeed for a mesh that is moving.
            // Dictionary.Add throws on a key that is already present.
            allMeshGroups.Add(mesh, meshGroup);

            return meshGroup;
        }
    }
}
