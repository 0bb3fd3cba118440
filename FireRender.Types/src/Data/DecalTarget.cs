/*
 * One body that a decal is applied to. It stores the owning component id, the body id, a name, the
 * transform captured at placement, a body tracker and an optional list of face ids, where an empty
 * list means the whole body. UpdateBodyTracker fills in missing tracker ids, lets the tracker
 * source update the tracker, then adopts the tracker's Uid as the body Id. UpdateId instead
 * rebases the ids under a new parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FireRender.Types.Maths;

using Newtonsoft.Json;

using NLog;

namespace FireRender.Types.Data
{
    public class DecalTarget : IEquatable<DecalTarget>
    {
        public string ComponentId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public DecalTransform Transform { get; }
        public BodyTracker Tracker { get; set; }

        [JsonIgnore]
        public bool HasFaces => FaceIds.Count > 0;

        public List<int> FaceIds { get; } = new List<int>();

        public DecalTarget()
        {
            Transform = new DecalTransform();
            Tracker = new BodyTracker();
        }

        public DecalTarget(string componentId, string id, BodyTracker tracker, string name, Matrix transform)
        {
            ComponentId = componentId;
            Id = id;
            Name = name;
            Transform = new DecalTransform(transform);
            Tracker = new BodyTracker(tracker);
        }

        /// <summary>
        /// Chains to the full constructor, which wraps the tracker in a new BodyTracker and the
        /// matrix in a new DecalTransform. It then replaces FaceIds with a new list so that face
        /// edits stay separate.
        /// </summary>
        public DecalTarget(DecalTarget other) : this(other.ComponentId, other.Id, other.Tracker, other.Name, other.Transform.Matrix)
        {
            FaceIds = new List<int>(other.FaceIds);
        }

        /// <summary>
        /// The stored placement matrix is the original transform and the caller's matrix is the
        /// current one (see DecalMapping).
        /// </summary>
        public DecalMapping GetMapping(DecalData decal, Matrix transform)
        {
            return new DecalMapping(decal, Transform.Matrix, transform);
        }

        /// <summary>
        /// Returns false and leaves the list unchanged when the face is already present, so face
        /// ids stay unique.
        /// </summary>
        public bool AddFace(int id)
        {
            if (FaceIds.Contains(id))
            {
                return false;
            }
            FaceIds.Add(id);
            return true;
        }

        public void RemoveFace(int id)
        {
            FaceIds.Remove(id);
        }

        public void RemoveAllFaces()
        {
            FaceIds.Clear();
        }

        public bool HasFace(int id)
        {
            return FaceIds.Contains(id);
        }

        public void SetTransform(Matrix transform)
        {
            Transform.SetMatrix(transform);
        }

        /// <summary>
        /// Missing tracker ids are seeded from this target's Id and ComponentId before the source
        /// runs. Whatever Uid the source leaves becomes the new Id, which keeps DecalData lookups
        /// by Id consistent with the tracker.
        /// </summary>
        public void UpdateBodyTracker(IBodyTrackerSource trackerSource)
        {
            if (Tracker.Uid == null)
            {
                Tracker.Uid = Id;
            }

            if (Tracker.ParentUid == null)
            {
                Tracker.ParentUid = ComponentId;
            }

            trackerSource.UpdateBodyTracker(Tracker);

            Id = Tracker.Uid;
        }

        public void UpdateId(string parentId)
        {
            ComponentId = parentId;
            // For example, parentId "C1" and Id "B2" give "C1_B2". The tracker ids are set to
            // match.
            Id = $"{parentId}_{Id}";
            Tracker.Uid = Id;
            Tracker.ParentUid = ComponentId;
        }

        /// <summary>
        /// ComponentId and Name are not compared. Face ids must match in the same order, so the
        /// same faces added in a different order compare unequal.
        /// </summary>
        public bool Equals(DecalTarget other)
        {
            return other != null &&
                Id == other.Id &&
                Tracker.Equals(other.Tracker) &&
                Transform.Equals(other.Transform) &&
                FaceIds.SequenceEqual(other.FaceIds);
        }
    }
}
