/*
 * Stores a placement transform as a flat 12-float array M for serialization, and builds a Matrix
 * from it with From4x3 on first read, keeping it in a cache. SetMatrix writes both forms at once,
 * and equality compares only M.
 */
using System;

using FireRender.Types.Common;
using FireRender.Types.Maths;

using Newtonsoft.Json;


namespace FireRender.Types.Data
{
    public class DecalTransform : IEquatable<DecalTransform>
    {
        [JsonIgnore]
        private Matrix _matrix;

        public float[] M { get; set; }

        [JsonIgnore]
        public Matrix Matrix
        {
            get
            {
                // The cache is filled only while empty, so a later assignment to M through its
                // setter does not change Matrix. SetMatrix keeps both in step.
                if (_matrix == null)
                {
                    _matrix = Matrix.From4x3(M);
                }

                return _matrix;
            }
        }

        public DecalTransform()
        {
            M = new[] { 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f };
        }

        public DecalTransform(Matrix matrix)
        {
            SetMatrix(matrix);
        }

        public DecalTransform(DecalTransform other) : this(other.Matrix)
        {

        }

        public void SetMatrix(Matrix matrix)
        {
            M = matrix.To4x3();
            // Builds a new Matrix from the argument's array form instead of storing the argument
            // itself.
            _matrix = new Matrix((float[])matrix);
        }

        public bool Equals(DecalTransform other)
        {
            return other != null && M.IsNullSafeSequenceEqual(other.M);
        }
    }
}
