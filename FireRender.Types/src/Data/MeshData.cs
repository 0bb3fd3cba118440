/*
 * Holds one mesh's vertex, normal and UV arrays, strip info, transform, optional material and two
 * floor flags. Apart from those flags, the values are set only by the constructor. Equality is by
 * value, and Id, RprId and GroupId are ignored, so meshes with different identifiers but the same
 * content compare equal. Both operators go through the typed Equals, and GetHashCode mixes exactly
 * the nine members that Equals compares.
 */
using NLog;
using System;
using FireRender.Types.Common;
using FireRender.Types.Maths;

namespace FireRender.Types.Data
{
    public struct MeshData : IEquatable<MeshData>
    {
        /// <summary>
        /// Every parameter is optional, so a mesh can be built from named arguments alone. Omitted
        /// arrays, strings, TriStripInfo and Transform stay null and Material stays empty, and both
        /// Equals and GetHashCode accept that.
        /// </summary>
        public MeshData(int id = 0, uint rprId = 0, string groupId = null,
                        string name = null,
                        float[] vertices = null, float[] normals = null, SWTriStripInfo triStripInfo = null, 
                        float[] uV = null, Matrix transform = null, MaterialData? material = null,
                        bool isFloorShadow = false, bool isFloorReflection = false)
        {
            Id = id;
            RprId = rprId;
            GroupId = groupId;
            Name = name;
            Vertices = vertices;
            Normals = normals;
            TriStripInfo = triStripInfo;
            UV = uV;

            Transform = transform;
            Material = material;
            IsFloorReflection = isFloorReflection;
            IsFloorShadow = isFloorShadow;
        }

        public int Id { get; private set; }
        public uint RprId { get; private set; }
        public string GroupId { get; private set; }
        public float[] Vertices { get; private set; }
        public float[] Normals { get; private set; }
        public SWTriStripInfo TriStripInfo { get; private set; }
        public float[] UV { get; private set; }
        public MaterialData? Material { get; private set; }
        public string Name { get; private set; }
        public Matrix Transform { get; private set; }
        /// <summary>
        /// Only these two flags have public setters. Because MeshData is a struct, setting one
        /// changes only that copy, and both flags take part in Equals and GetHashCode.
        /// </summary>
        public bool IsFloorShadow { get; set; }
        public bool IsFloorReflection { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is MeshData)
            {
                // A boxed MeshData is unboxed and passed to the typed Equals; any other object,
                // null included, goes to ValueType.Equals, which returns false for it.
                return Equals((MeshData)obj);
            }

            return base.Equals(obj);
        }

        public static bool operator ==(MeshData first, MeshData second) => first.Equals(second);

        public static bool operator !=(MeshData first, MeshData second) => !(first == second);

        public bool Equals(MeshData other)
        {
            // Material is compared with Nullable.Equals, so two empty materials are equal and an
            // empty one never equals a present one.
            return
                   Vertices.IsNullSafeSequenceEqual(other.Vertices)
                && Normals.IsNullSafeSequenceEqual(other.Normals)
                && object.Equals(TriStripInfo, other.TriStripInfo)
                && UV.IsNullSafeSequenceEqual(other.UV)
                && Equals(Transform, other.Transform)
                && Material.Equals(other.Material)
                && Equals(Name, other.Name)
                && IsFloorShadow.Equals(other.IsFloorShadow)
                && IsFloorReflection.Equals(other.IsFloorReflection);
        }

        /// <summary>
        /// Null references are skipped instead of being mixed in as zero. An empty Material
        /// contributes 0, because an empty nullable hashes to 0. Overflow from the repeated
        /// multiply wraps in the default unchecked context. Id is left out and the arrays are
        /// hashed by their values, as Equals compares them.
        /// </summary>
        public override int GetHashCode()
        {
            // Each step computes (hashCode * 53) ^ part, because * binds tighter than ^. For
            // default(MeshData), only Material and the two false flags are mixed, each adding 0:
            // 47*53 = 2491, then 132023, then 6997219.
            int hashCode = 47;

            if (Vertices != null) { hashCode = hashCode * 53 ^ Vertices.GetSequenceHashCode(); }
            if (Normals != null) { hashCode = hashCode * 53 ^ Normals.GetSequenceHashCode(); }
            if (TriStripInfo != null) { hashCode = hashCode * 53 ^ TriStripInfo.GetHashCode(); }
            if (UV != null) { hashCode = hashCode * 53 ^ UV.GetSequenceHashCode(); }
            if (Transform != null) { hashCode = hashCode * 53 ^ Transform.GetHashCode(); }
            hashCode = hashCode * 53 ^ Material.GetHashCode();
            if (Name != null) { hashCode = hashCode * 53 ^ Name.GetHashCode(); }
            hashCode = hashCode * 53 ^ IsFloorShadow.GetHashCode();
            hashCode = hashCode * 53 ^ IsFloorReflection.GetHashCode();

            return hashCode;
        }

    }
}
