/*
 * Pairs the meshes around a scene with its floor data and gives them value equality. Two instances
 * compare and hash alike when their mesh lists match as sequences and their floor data is equal.
 */
using System;
using System.Collections.Generic;
using FireRender.Types.Common;
using FireRender.Types.Maths;

namespace FireRender.Types.Data {
    public class EnvironmentData : IEquatable<EnvironmentData> {

        /// <summary>
        /// The constructor overwrites this empty list with the caller's list. readonly fixes only
        /// the reference, so adding or removing meshes later changes the Equals and GetHashCode
        /// results of an instance already stored in a hash-based collection.
        /// </summary>
        public readonly IList<MeshData> EnvironmentMeshes = new List<MeshData>();
        public readonly FloorData FloorData;

        public EnvironmentData(IList<MeshData> environmentMeshes, FloorData floor) {
            EnvironmentMeshes = environmentMeshes;
            this.FloorData = floor;
        }

        public override bool Equals(object obj) {
            if (obj is EnvironmentData)
                return Equals((EnvironmentData) obj);

            return base.Equals(obj);
        }

        /// <summary>
        /// Null on the left is tested by reference, so two nulls are equal and null on one side
        /// only is unequal.
        /// </summary>
        public static bool operator ==(EnvironmentData first, EnvironmentData second) => ReferenceEquals(first, null) ? ReferenceEquals(second, null) : first.Equals(second);
        public static bool operator !=(EnvironmentData first, EnvironmentData second) => !(first == second);

        public bool Equals(EnvironmentData other) {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;

            // object.Equals treats two null floors as equal and one null as unequal, and otherwise
            // defers to FloorData's own Equals.
            return EnvironmentMeshes.IsNullSafeSequenceEqual(other.EnvironmentMeshes) &&
                   object.Equals(FloorData, other.FloorData);
        }

        public override int GetHashCode() {
            unchecked {
                var result = 47;
                // Null members are skipped rather than hashed. The meshes are hashed one by one,
                // as Equals compares them.
                if (EnvironmentMeshes != null)
                    result = (result * 53) ^ EnvironmentMeshes.GetSequenceHashCode();
                if (FloorData != null)
                    result = (result * 53) ^ FloorData.GetHashCode();
                return result;
            }
        }
    }
}
