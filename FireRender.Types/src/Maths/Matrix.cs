using System;
using System.Linq;
using FireRender.Types.Common;

namespace FireRender.Types.Maths
{
    /// <summary>
    /// A 4x4 transform held as 16 floats in row-major order and applied to column vectors
    /// (p' = M p), so the translation sits in elements 3, 7 and 11 and A * B applies B first.
    /// The float[] form and the 4x3 form (the first three rows) use the same layout. Instances
    /// are immutable and compare by value.
    /// </summary>
    public class Matrix : IEquatable<Matrix>
    {
        private readonly float[] _m;

        public Matrix(float[] values)
        {
            if (values == null || values.Length != 16)
            {
                throw new ArgumentException("A matrix needs 16 values.", nameof(values));
            }
            _m = (float[])values.Clone();
        }

        public static Matrix Identity => new Matrix(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        /// <summary>
        /// Builds a matrix from its first three rows (12 floats); the last row is 0, 0, 0, 1.
        /// </summary>
        public static Matrix From4x3(float[] values)
        {
            if (values == null || values.Length != 12)
            {
                throw new ArgumentException("A 4x3 matrix needs 12 values.", nameof(values));
            }
            return new Matrix(values.Concat(new float[] { 0, 0, 0, 1 }).ToArray());
        }

        /// <summary>
        /// The first three rows (12 floats), the form From4x3 reads.
        /// </summary>
        public float[] To4x3()
        {
            return _m.Take(12).ToArray();
        }

        public static implicit operator float[](Matrix matrix)
        {
            return matrix == null ? null : (float[])matrix._m.Clone();
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            return new Matrix(Matrix4x4Multiply(a._m, b._m));
        }

        public static float[] Matrix4x4Multiply(float[] a, float[] b)
        {
            var result = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[row * 4 + k] * b[k * 4 + col];
                    }
                    result[row * 4 + col] = sum;
                }
            }
            return result;
        }

        public static Matrix Translation(float x, float y, float z)
        {
            return new Matrix(new float[] { 1, 0, 0, x, 0, 1, 0, y, 0, 0, 1, z, 0, 0, 0, 1 });
        }

        public static Matrix Translation(Vector3 offset)
        {
            return Translation(offset.X, offset.Y, offset.Z);
        }

        public static Matrix RotationByXGenerate(float degrees)
        {
            float c = Cos(degrees), s = Sin(degrees);
            return new Matrix(new float[] { 1, 0, 0, 0, 0, c, -s, 0, 0, s, c, 0, 0, 0, 0, 1 });
        }

        public static Matrix RotationByYGenerate(float degrees)
        {
            float c = Cos(degrees), s = Sin(degrees);
            return new Matrix(new float[] { c, 0, s, 0, 0, 1, 0, 0, -s, 0, c, 0, 0, 0, 0, 1 });
        }

        /// <summary>
        /// Right-handed rotation about the axis (normalised here) by the angle in degrees.
        /// </summary>
        public static Matrix RotationAxisAngle(Vector3 axis, float degrees)
        {
            Vector3 n = axis.Normalized;
            float c = Cos(degrees), s = Sin(degrees), t = 1 - c;
            return new Matrix(new float[]
            {
                t * n.X * n.X + c,       t * n.X * n.Y - s * n.Z, t * n.X * n.Z + s * n.Y, 0,
                t * n.X * n.Y + s * n.Z, t * n.Y * n.Y + c,       t * n.Y * n.Z - s * n.X, 0,
                t * n.X * n.Z - s * n.Y, t * n.Y * n.Z + s * n.X, t * n.Z * n.Z + c,       0,
                0, 0, 0, 1
            });
        }

        /// <summary>
        /// A transform whose Z axis points along direction (Z axis when null) and whose Y axis is
        /// up (Y axis when null) made square to it, placed at position (origin when null).
        /// </summary>
        public static float[] LookAt(Vector3? direction, Vector3? position = null, Vector3? up = null)
        {
            Vector3 z = (direction ?? Vector3.ZAxis).Normalized;
            Vector3 x = Vector3.Cross(up ?? Vector3.YAxis, z).Normalized;
            if (x.Length == 0)
            {
                // Up parallel to the direction: any square axis will do.
                x = Vector3.Cross(Vector3.ZAxis, z).Length > 0 ? Vector3.Cross(Vector3.ZAxis, z).Normalized : new Vector3(1, 0, 0);
            }
            Vector3 y = Vector3.Cross(z, x);
            Vector3 p = position ?? new Vector3(0, 0, 0);
            return new float[] { x.X, y.X, z.X, p.X, x.Y, y.Y, z.Y, p.Y, x.Z, y.Z, z.Z, p.Z, 0, 0, 0, 1 };
        }

        /// <summary>
        /// General inverse by Gauss-Jordan elimination; throws for a singular matrix.
        /// </summary>
        public Matrix Inverse()
        {
            var a = _m.Select(v => (double)v).ToArray();
            var inv = new double[16];
            for (int i = 0; i < 4; i++)
            {
                inv[i * 5] = 1;
            }

            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col]))
                    {
                        pivot = row;
                    }
                }
                if (Math.Abs(a[pivot * 4 + col]) < 1e-12)
                {
                    throw new InvalidOperationException("The matrix is singular.");
                }
                for (int k = 0; k < 4; k++)
                {
                    Swap(a, col * 4 + k, pivot * 4 + k);
                    Swap(inv, col * 4 + k, pivot * 4 + k);
                }
                double scale = a[col * 4 + col];
                for (int k = 0; k < 4; k++)
                {
                    a[col * 4 + k] /= scale;
                    inv[col * 4 + k] /= scale;
                }
                for (int row = 0; row < 4; row++)
                {
                    double factor = a[row * 4 + col];
                    if (row == col || factor == 0)
                    {
                        continue;
                    }
                    for (int k = 0; k < 4; k++)
                    {
                        a[row * 4 + k] -= factor * a[col * 4 + k];
                        inv[row * 4 + k] -= factor * inv[col * 4 + k];
                    }
                }
            }
            return new Matrix(inv.Select(v => (float)v).ToArray());
        }

        /// <summary>
        /// Applies rotation and scale only, no translation.
        /// </summary>
        public Vector3 TransformVector(Vector3 v)
        {
            return new Vector3(
                _m[0] * v.X + _m[1] * v.Y + _m[2] * v.Z,
                _m[4] * v.X + _m[5] * v.Y + _m[6] * v.Z,
                _m[8] * v.X + _m[9] * v.Y + _m[10] * v.Z);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = TransformVector(p);
            return new Vector3(v.X + _m[3], v.Y + _m[7], v.Z + _m[11]);
        }

        public static bool operator ==(Matrix a, Matrix b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(Matrix a, Matrix b) => !(a == b);

        public bool Equals(Matrix other) => !(other is null) && _m.SequenceEqual(other._m);

        public override bool Equals(object obj) => Equals(obj as Matrix);

        public override int GetHashCode()
        {
            return _m.GetSequenceHashCode();
        }

        public override string ToString() => string.Join(", ", _m);

        private static float Cos(float degrees) => (float)Math.Cos(degrees * Math.PI / 180.0);

        private static float Sin(float degrees) => (float)Math.Sin(degrees * Math.PI / 180.0);

        private static void Swap(double[] values, int i, int j)
        {
            double t = values[i];
            values[i] = values[j];
            values[j] = t;
        }
    }
}
