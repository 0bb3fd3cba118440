using System;

using FireRender.Types.Maths;

namespace FireRender.Types.Data
{
    /// <summary>
    /// Represents view data
    /// </summary>
	public class ViewData : IEquatable<ViewData>
    {
        /// <summary>
        /// Gets or sets type of the view.
        /// </summary>
        public ViewType ViewType { get; set; }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        public Vector3 Position { get; set; }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        public Vector3 Direction { get; set; }

        /// <summary>
        /// Gets or sets the up direction vector.
        /// </summary>
        public Vector3 UpDirection { get; set; }

        /// <summary>
        /// Gets or sets the distance to the focus.
        /// </summary>
        public float FocalDistance { get; set; }

        /// <summary>
        /// Gets or sets the orthogonal width.
        /// </summary>
        public float OrthoWidth { get; set; }

        /// <summary>
        /// Gets or sets width of the sensor.
        /// </summary>
        public float SensorSizeWidth { get; set; }

        /// <summary>
        /// Gets or sets height of the sensor.
        /// </summary>
        public float SensorSizeHeight { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is a perspective view (otherwise it's an orthographic one).
        /// </summary>
        public bool IsPerspective { get; set; }

        /// <summary>
        /// Gets or sets the transformation matrix.
        /// </summary>
        public Matrix Transform { get; set; }

        /// <summary>
        /// Gets or sets the orientation matrix.
        /// </summary>
        public Matrix Orientation { get; set; }


        /// <summary>
        /// Checks if this instance is equals to the provided one
        /// </summary>
        /// <param name="obj">Instance to compare to</param>
        /// <returns>True or false, if this instance equals to the provided on</returns>
        public override bool Equals(object obj)
        {
            ViewData viewData = obj as ViewData;
            if (viewData != null)
            {
                return Equals(viewData);
            }
            // A non-ViewData argument, including null, falls back to reference comparison, which
            // returns false here.
            return base.Equals(obj);
        }

        /// <summary>
        /// Implements == operator
        /// </summary>
        /// <param name="first">First object</param>
        /// <param name="second">Second object</param>
        /// <returns>If the instances are equal or not</returns>
        public static bool operator ==(ViewData first, ViewData second)
        {
            // This handles a null left operand without calling Equals on it. null == null is true.
            if (ReferenceEquals(first, null))
            {
                return ReferenceEquals(second, null);
            }
            return first.Equals(second);
        }

        /// <summary>
        /// Implements != operator
        /// </summary>
        /// <param name="first">First object</param>
        /// <param name="second">Second object</param>
        /// <returns>If the instances are not equal</returns>
        public static bool operator !=(ViewData first, ViewData second)
        {
            return !(first == second);
        }

        /// <summary>
        /// Implements IEquatable
        /// </summary>
        /// <param name="other">Object to compare to</param>
        /// <returns>True or false, if the objects equals</returns>
        public bool Equals(ViewData other)
        {
            // ReferenceEquals is used instead of == because == is overloaded to call this method
            // and would recurse.
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Using float.Equals means NaN matches NaN, which == would reject. object.Equals lets
            // null matrices on both sides count as equal.
            if (ViewType.Equals(other.ViewType)
                && (Position.Equals(other.Position))
                && (Direction.Equals(other.Direction))
                && (UpDirection.Equals(other.UpDirection))
                && (FocalDistance.Equals(other.FocalDistance))
                && (OrthoWidth.Equals(other.OrthoWidth))
                && (SensorSizeWidth.Equals(other.SensorSizeWidth))
                && (SensorSizeHeight.Equals(other.SensorSizeHeight))
                && (IsPerspective.Equals(other.IsPerspective))
                && object.Equals(Transform, other.Transform)
                && object.Equals(Orientation, other.Orientation))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Provides a hash code for the instance
        /// </summary>
        /// <returns>Integer hash code</returns>
        public override int GetHashCode()
        {
            // Equal instances must hash equally, so every field compared in Equals(ViewData) is
            // mixed in here. Because all properties are settable, changing one after the instance
            // is used as a dictionary or set key makes it unfindable.
            int hash = 47;

            // Multiplication binds tighter than XOR, so each step is (hash * 53) ^ value. The
            // first step gives 47 * 53 = 2491 before the XOR. Overflow wraps silently in the
            // default unchecked context.
            hash = hash * 53 ^ (int)ViewType;
            hash = hash * 53 ^ Position.GetHashCode();
            hash = hash * 53 ^ Direction.GetHashCode();
            hash = hash * 53 ^ UpDirection.GetHashCode();
            hash = hash * 53 ^ FocalDistance.GetHashCode();
            hash = hash * 53 ^ OrthoWidth.GetHashCode();
            hash = hash * 53 ^ SensorSizeWidth.GetHashCode();
            hash = hash * 53 ^ SensorSizeHeight.GetHashCode();
            hash = hash * 53 ^ IsPerspective.GetHashCode();

            // A null matrix is skipped rather than hashed. Two views with null matrices are equal
            // in Equals, so they still get the same hash.
            if (Transform != null)
            {
                hash = hash * 53 ^ Transform.GetHashCode();
            }

            if (Orientation != null)
            {
                hash = hash * 53 ^ Orientation.GetHashCode();
            }

            return hash;
        }

    }
}
