/*
 * Holds a mutable 3D float vector that is built from doubles, with length, normalisation, cross
 * product and exact or tolerant comparison. Normalized leaves a zero vector unchanged, and
 * Matrix.LookAt relies on this when it tests a normalised cross product's length for zero.
 */
using System;

namespace FireRender.Types.Maths
{
    /// <summary>
    /// A 3D point or direction. == compares exactly; NearlyEquals takes a tolerance.
    /// </summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        /// <summary>
        /// Takes doubles so literals such as new Vector3(0, 1.5, 4) need no f suffix; each
        /// component is narrowed to float here.
        /// </summary>
        public Vector3(double x, double y, double z)
        {
            X = (float)x;
            Y = (float)y;
            Z = (float)z;
        }

        public static Vector3 YAxis => new Vector3(0, 1, 0);
        public static Vector3 ZAxis => new Vector3(0, 0, 1);

        /// <summary>
        /// The sum of squares is formed in float before the square root, so any component above
        /// about 1.8e19 makes the length infinite.
        /// </summary>
        public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>
        /// Unit vector in the same direction; a zero vector is returned unchanged.
        /// </summary>
        public Vector3 Normalized
        {
            get
            {
                float length = Length;
                return length > 0 ? new Vector3(X / length, Y / length, Z / length) : this;
            }
        }

        /// <summary>
        /// False when any component is NaN or infinite.
        /// </summary>
        public bool IsValid => IsFinite(X) && IsFinite(Y) && IsFinite(Z);

        /// <summary>
        /// Sets the component with the smallest magnitude to zero, e.g. (0.9, 0.1, 0.3) gives
        /// (0.9, 0, 0.3).
        /// </summary>
        public Vector3 ZeroMinimumDimension()
        {
            float x = Math.Abs(X), y = Math.Abs(Y), z = Math.Abs(Z);
            // Ties go to the earlier axis: (0.5, 0.5, 1) zeroes X, and (1, 0.2, 0.2) zeroes Y.
            if (x <= y && x <= z)
            {
                return new Vector3(0, Y, Z);
            }
            return y <= z ? new Vector3(X, 0, Z) : new Vector3(X, Y, 0);
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static bool NearlyEquals(Vector3 a, Vector3 b, float epsilon)
        {
            return Compare.IsEqual(a.X, b.X, epsilon) && Compare.IsEqual(a.Y, b.Y, epsilon) && Compare.IsEqual(a.Z, b.Z, epsilon);
        }

        public static Vector3 operator -(Vector3 v) => new Vector3(-v.X, -v.Y, -v.Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);

        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, so a vector holding NaN equals itself under ==,
        /// although its components would not compare equal with the float == operator.
        /// </summary>
        public bool Equals(Vector3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                return ((X.GetHashCode() * 53) ^ Y.GetHashCode()) * 53 ^ Z.GetHashCode();
            }
        }

        public override string ToString() => $"({X}, {Y}, {Z})";

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
