using FireRender.Types.Maths;
using System;

namespace FireRender.Types.Data
{
	/// <summary>
	/// Class representing floor (plane) data used in registering floor (z-axis perpendicular plane) in the scene.
	/// </summary>
	public class FloorData : IEquatable<FloorData>
	{
		/// <summary>
		/// Plane normal to be used for defining floor.
		/// </summary>
		public Vector3 Normal { get; set; }
		public Vector3 NormalOrigin { get; set; }
		public Matrix Basis { get; set; }

		public float FloorWidth { get; set; }
		public float FloorDepth { get; set; }

		/// <summary>
		/// Z-axis offset value for the floor. Defines position of the floor.
		/// </summary>
		public double Offset { get; set; }

		/// <summary>
		/// Anything that is not a FloorData falls back to reference equality, so it never equals
		/// this floor.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj is FloorData)
				return Equals((FloorData)obj);
			return base.Equals(obj);
		}

		/// <summary>
		/// "is null" compares references and avoids recursing into this operator; two nulls
		/// are equal.
		/// </summary>
		public static bool operator==(FloorData first, FloorData second)
		{
			if(first is null)
				return second is null;
			return first.Equals(second);
		}

		public static bool operator!=(FloorData first, FloorData second)
		{
			return !(first == second);
		}

		public bool Equals(FloorData other)
		{
			if(other is null)
				return false;

			//check whether they are the same object
			if(ReferenceEquals(this, other))
				return true;

			return Normal.Equals(other.Normal) && Basis.Equals(other.Basis) && FloorWidth.Equals(other.FloorWidth) && FloorDepth.Equals(other.FloorDepth) && Offset.Equals(other.Offset);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Seed 47, then each field multiplies by 53 before the XOR, since * binds tighter
				// than ^: first 47 * 53 = 2491, then XOR with Normal's hash. Overflow wraps under
				// unchecked.
				int hash = 47;
				hash = hash * 53 ^ Normal.GetHashCode();
				hash = hash * 53 ^ Basis.GetHashCode();
				hash = hash * 53 ^ FloorWidth.GetHashCode();
				hash = hash * 53 ^ FloorDepth.GetHashCode();
				hash = hash * 53 ^ Offset.GetHashCode();
				return hash;
			}
		}
	}
}
