using FireRender.Types.Maths;
using System;

namespace FireRender.Types.Data
{
	public class LightData : IEquatable<LightData>
	{
		public float Intensity { get; set; }
		public Vector3 Position { get; set; }
		public Color Color { get; set; }
		public float Angle { get; set; }
		public Vector3 Direction { get; set; }
		public LightTypes Type { get; set; }
		public string Name { get; set; }

		public bool IsViewIndependent { get; set; }

		public bool IsAmbient => Type == LightTypes.Ambient;

		public LightData()
		{ }

		/// <summary>
		/// Anything that is not a LightData falls back to reference equality, so it never equals
		/// this light.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj is LightData)
				return Equals((LightData)obj);
			return base.Equals(obj);
		}

		/// <summary>
		/// "is null" compares references and avoids recursing into this operator; two nulls
		/// are equal.
		/// </summary>
		public static bool operator==(LightData first, LightData second)
		{
			if(first is null)
				return second is null;
			return first.Equals(second);
		}

		public static bool operator!=(LightData first, LightData second)
		{
			return !(first == second);
		}

		/// <summary>
		/// Position, direction, angle and intensity match within 0.00001, colour through
		/// Color.NearlyEquals, and Type must match exactly.
		/// </summary>
		public bool Equals(LightData other)
		{
			if(other is null)
				return false;

			//check whether they are the same object
			if(ReferenceEquals(this, other))
				return true;

			//check remaining properties
			return Type == other.Type && Color.NearlyEquals(Color, other.Color) && Vector3.NearlyEquals(Position, other.Position, epsilon: Compare.Tolerance) && Vector3.NearlyEquals(Direction, other.Direction, epsilon: Compare.Tolerance) && Compare.IsEqual(Angle, other.Angle, Compare.Tolerance) && Compare.IsEqual(Intensity, other.Intensity, Compare.Tolerance);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Only Type is compared exactly by Equals; the other values match within a
				// tolerance and Name and IsViewIndependent are not compared, so none of them
				// can be hashed.
				int hash = 47;
				hash = hash * 53 ^ Type.GetHashCode();
				return hash;
			}
		}

		public override string ToString()
		{
			return $"{Type}, '{Name}' Intensity={Intensity} Position={Position} Color={Color} Angle={Angle} Direction={Direction} - IsViewIndependant={IsViewIndependent}";
		}
	}
}
