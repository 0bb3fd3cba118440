/*
 * Messages that remove a shape group or edit groups already in the scene; every change names its
 * target group by GroupId. ModelChanges gathers visibility, material and transform changes into
 * one batch. Its three lists are created with the batch and can be filled but not replaced.
 */
using System.Collections.Generic;
using FireRender.Types.Data;
using FireRender.Types.Maths;

namespace FireRender.Types.Events
{
    /// <summary>
    /// Removes the whole group named by GroupId, unlike the per-group edits collected in
    /// ModelChanges.
    /// </summary>
    public class DeleteShapeGroup
    {
        public string GroupId { get; }

        public DeleteShapeGroup(string groupId)
        {
            GroupId = groupId;
        }
    }

    /// <summary>
    /// One batch of changes to shape groups already in the scene; ignored unless Modified is set.
    /// </summary>
    public class ModelChanges
    {
        /// <summary>
        /// Must be set for the batch to take effect; filling the lists alone is not enough.
        /// </summary>
        public bool Modified { get; set; }
        public List<VisibilityChange> VisibilityChanges { get; } = new List<VisibilityChange>();
        public List<MaterialChange> MaterialChanges { get; } = new List<MaterialChange>();
        public List<TransformChange> TransformChanges { get; } = new List<TransformChange>();
    }

    public class VisibilityChange
    {
        public string GroupId { get; }
        public bool Visible { get; }

        public VisibilityChange(string groupId, bool visible)
        {
            GroupId = groupId;
            Visible = visible;
        }
    }

    public class MaterialChange
    {
        public string GroupId { get; }
        public int FaceId { get; }
        public MaterialData Data { get; }

        /// <summary>
        /// Pairs the new MaterialData with the group and one face id within it.
        /// </summary>
        public MaterialChange(string groupId, int faceId, MaterialData data)
        {
            GroupId = groupId;
            FaceId = faceId;
            Data = data;
        }
    }

    public class TransformChange
    {
        public string GroupId { get; }
        public Matrix Transform { get; }

        public TransformChange(string groupId, Matrix transform)
        {
            GroupId = groupId;
            Transform = transform;
        }
    }
}
