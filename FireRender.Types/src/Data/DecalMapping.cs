/*
 * Computes where a decal sits on a target body that may have moved since the decal was placed. It
 * first builds a position, normal and tangent from the decal's stored values. It then undoes the
 * transform the body had at placement, applies the body's current transform, and rotates the UV
 * offset. Equality compares the four resulting vectors exactly.
 */
using System;

using FireRender.Types.Maths;

using NLog;

namespace FireRender.Types.Data
{
    public class DecalMapping : IEquatable<DecalMapping>
    {
        public Vector3 Position { get; }
        public Vector3 Normal { get; }
        public Vector3 Tangent { get; }
        public Vector3 Offset { get; }

        public DecalMapping(DecalData decal, Matrix originalTransform, Matrix currentTransform)
        {
            // position / square normal / tangent
            Position = new Vector3(decal.PositionX, decal.PositionY, decal.PositionZ);

            Normal = new Vector3(decal.NormalX, decal.NormalY, decal.NormalZ);
            if (decal.AxisAlign)
            {
                // With AxisAlign set, the normal is replaced by the renormalized result of
                // ZeroMinimumDimension.
                Normal = Normal.ZeroMinimumDimension().Normalized;
            }

            // The pitch angle is the normal's angle from +Y minus 90 degrees. For example, normal
            // (0, 1, 0) gives acos(1) = 0, so xAngle is -90. Atan2(X, Z) gives the yaw, and the
            // two rotations carry the Y axis into the surface frame as its up direction.
            float xAngle = Maths.Maths.ToDegrees(Math.Acos(Normal.Y)) - 90;
            Vector3 surfaceUp = (Matrix.RotationByYGenerate(Maths.Maths.ToDegrees(Math.Atan2(Normal.X, Normal.Z))) * Matrix.RotationByXGenerate(xAngle)).TransformVector(Vector3.YAxis);
            float angle = (float)decal.Angle;
            // Rotates the surface up direction about the normal by the decal's Angle. The tangent
            // is then the cross product of the normal with that rotated direction.
            Vector3 rotatedY = Matrix.RotationAxisAngle(Normal, angle).TransformVector(surfaceUp);

            Tangent = Vector3.Cross(Normal, rotatedY);

            // untransform
            Matrix originalInverse = originalTransform.Inverse();
            Position = originalInverse.TransformPoint(Position);
            Normal = originalInverse.TransformVector(Normal);
            Tangent = originalInverse.TransformVector(Tangent);

            // retransform
            Position = currentTransform.TransformPoint(Position);
            Normal = currentTransform.TransformVector(Normal);
            Tangent = currentTransform.TransformVector(Tangent);

            // offset
            Matrix rotInverse = Matrix.RotationAxisAngle(Vector3.ZAxis, -angle);
            Offset = new Vector3(decal.OffsetX, decal.OffsetY, 0d);
            Offset = rotInverse.TransformVector(Offset);
        }

        public bool Equals(DecalMapping other)
        {
            return other != null && Position == other.Position && Normal == other.Normal && Tangent == other.Tangent && Offset == other.Offset;
        }
    }
}
