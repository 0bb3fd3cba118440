/*
 * Holds one camera's field-of-view, focal length, aspect ratio and depth-of-field values, with
 * private setters except FocusDistance, which callers may change after construction. Four
 * constructors cover full data, data without a DOF flag, data without DOF values, and no data at
 * all; the last two fill the missing floats with 1. The equality operators, Equals and GetHashCode
 * all use the same nine properties, so two separately built instances with identical values count
 * as equal. Copy builds such an equal instance, and DumpInternals writes the values to the debug
 * log.
 */
using System;
using FireRender.Types.Common;

namespace FireRender.LANLETRA.RenderEngine.Cameras
{
	/// <summary>
	/// Class to store Camera data with plugin specific data
	/// </summary>
	public class SwCameraParameters
    {
        /// <summary>
        /// Placeholder written into every float the caller does not supply.
        /// </summary>
        private const float DATA_DEFAULT = 1.0f;
        /// <summary>
        /// Only the parameterless constructor stores this as the aspect ratio while its other
        /// defaults are 1, so a -1 aspect ratio tells that instance apart from one built with real
        /// values.
        /// </summary>
        private const float MISSING_ASPECT_SENTINEL = -1.0f;
        public bool DataValid { get; private set; }
        public float FOVAngle { get; private set; }
        public float FOVLength { get; private set; }
        public float FOVHeight { get; private set; }
        public float AspectRatio { get; private set; }
        public bool DepthOfFieldEnabled { get; private set; }
        public float DepthOfFieldOffset { get; private set; }
        /// <summary>
        /// The only property with a public setter, so its value can change after the instance has
        /// been compared or hashed.
        /// </summary>
        public float FocusDistance { get; set; }
        public float FocalLength { get; private set; }

        /// <summary>
        /// Takes every value explicitly, including both flags, and Copy relies on it to reproduce
        /// an instance exactly; the two bools come last, dataIsValid before depthOfFieldEnabled.
        /// </summary>
        public SwCameraParameters(float swFovAngle, float swFovLength, float swFovHeight,
            float swFocalLength, float aspectRatio, float swDepthOfFieldOffset, float swFocusDistance,
            bool dataIsValid, bool depthOfFieldEnabled)
        {
            FOVAngle = swFovAngle;
            FOVLength = swFovLength;
            FOVHeight = swFovHeight;
            FocalLength = swFocalLength;
            AspectRatio = aspectRatio;
            DepthOfFieldEnabled = depthOfFieldEnabled;
            DepthOfFieldOffset = swDepthOfFieldOffset;
            FocusDistance = swFocusDistance;
            DataValid = dataIsValid;
        }

        /// <summary>
        /// Always marks the data valid; only the parameterless constructor and the full overload
        /// can yield an invalid instance.
        /// </summary>
        public SwCameraParameters(float swFovAngle, float swFovLength, float swFovHeight, float swFocalLength, float aspectRatio, float swDepthOfFieldOffset, float swFocusDistance)
        {
            FOVAngle = swFovAngle;
            FOVLength = swFovLength;
            FOVHeight = swFovHeight;
            FocalLength = swFocalLength;
            AspectRatio = aspectRatio;
            //
            // in this version we must always enable DOF
            // We don't know how to detect whether or not DOF is enabled in the Solidworks camera
            //
            DepthOfFieldEnabled = true;
            DepthOfFieldOffset = swDepthOfFieldOffset;
            FocusDistance = swFocusDistance;
            DataValid = true;
        }

        /// <summary>
        /// Turns DOF off and gives its offset and focus distance the placeholder 1, while still
        /// counting the data as valid.
        /// </summary>
        public SwCameraParameters(float swFovAngle, float swFovLength, float swFovHeight, float swFocalLength, float aspectRatio)
        {
            FOVAngle = swFovAngle;
            FOVLength = swFovLength;
            FOVHeight = swFovHeight;
            FocalLength = swFocalLength;
            AspectRatio = aspectRatio;
            DepthOfFieldEnabled = false;
            DepthOfFieldOffset = DATA_DEFAULT;
            FocusDistance = DATA_DEFAULT;
            DataValid = true;
        }

        /// <summary>
        /// Produces the invalid state: every float is 1 except AspectRatio at -1, and DOF is off.
        /// </summary>
        public SwCameraParameters()
        {
            FOVAngle = DATA_DEFAULT;
            FOVLength = DATA_DEFAULT;
            FOVHeight = DATA_DEFAULT;
            FocalLength = DATA_DEFAULT;
            AspectRatio = MISSING_ASPECT_SENTINEL;
            DepthOfFieldEnabled = false;
            DepthOfFieldOffset = DATA_DEFAULT;
            FocusDistance = DATA_DEFAULT;
            DataValid = false;
        }

        public void DumpInternals()
        {
            // The radian and metre units are only labels; the values are printed as stored.
            Log.Debug(string.Format("SwCameraParameters::DumpInternals(): Camera Valid [ {0} ], FOV Angle [ {1}rad ], FOV Length [ {2}m ], FOV Height [ {3}m ], Focal Length [ {4}m ], Aspect Ratio [ {5} ].",
                DataValid, FOVAngle, FOVLength, FOVHeight, FocalLength, AspectRatio), true);
            Log.Debug(string.Format("SwCameraParameters::DumpInternals(): DOF Enabled [ {0} ], DOF Offset [ {1}m ], Focus Distance [ {2}m ]", DepthOfFieldEnabled, DepthOfFieldOffset, FocusDistance), true);
        }

        /// <summary>
        /// Handles the same-instance and null cases first, so null == null is true and a single
        /// null side gives false before any property is read.
        /// </summary>
        public static bool operator ==(SwCameraParameters p1, SwCameraParameters p2)
        {
            if (ReferenceEquals(p1, p2))
            {
                return true;
            }
            if (ReferenceEquals(p1, null) || ReferenceEquals(p2, null))
            {
                return false;
            }
            // Uses float ==, so values must match exactly; 1.0f and 1.0000001f count as different.
            if ((p1.DepthOfFieldEnabled == p2.DepthOfFieldEnabled) &&
                (p1.DepthOfFieldOffset == p2.DepthOfFieldOffset) &&
                (p1.FocusDistance == p2.FocusDistance) &&
                (p1.FOVAngle == p2.FOVAngle) &&
                (p1.FOVLength == p2.FOVLength) &&
                (p1.FOVHeight == p2.FOVHeight) &&
                (p1.FocalLength == p2.FocalLength) &&
                (p1.AspectRatio == p2.AspectRatio) &&
                (p1.DataValid == p2.DataValid))
            {
                return true;
            }
            return false;
        }

        public static bool operator !=(SwCameraParameters p1, SwCameraParameters p2)
        {
                // Delegates to ==, so the null handling there applies here too.
                return !(p1 == p2);
        }

        /// <summary>
        /// Checks the same nine properties as ==, stopping at the first mismatch.
        /// </summary>
        public bool Equals(SwCameraParameters other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (DepthOfFieldEnabled.Equals(other.DepthOfFieldEnabled))
            {
                if (DepthOfFieldOffset.Equals(other.DepthOfFieldOffset))
                {
                    if (FocusDistance.Equals(other.FocusDistance))
                    {
                        if (FOVAngle.Equals(other.FOVAngle))
                        {
                            if (FOVLength.Equals(other.FOVLength))
                            {
                                if (FOVHeight.Equals(other.FOVHeight))
                                {
                                    if (FocalLength.Equals(other.FocalLength))
                                    {
                                        if (AspectRatio.Equals(other.AspectRatio))
                                        {
                                            return (DataValid.Equals(other.DataValid));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The new instance compares equal to this one, but a later change to FocusDistance on
        /// either side leaves the other unchanged.
        /// </summary>
        public SwCameraParameters Copy()
        {
            return new SwCameraParameters(FOVAngle, FOVLength, FOVHeight, FocalLength, AspectRatio, DepthOfFieldOffset, FocusDistance, DataValid, DepthOfFieldEnabled);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact runtime type, so an instance of a derived class never equals a
            // base instance through this path, even with matching values.
            return obj.GetType() == this.GetType() && Equals((SwCameraParameters)obj);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiplications wrap on overflow instead of throwing.
            unchecked
            {
                // Mixes the same nine properties that Equals compares, so equal instances give
                // equal hashes.
                var hashCode = DepthOfFieldEnabled.GetHashCode();
                // Each step multiplies the running value by 397 before XOR-ing in the next hash,
                // so field order matters; for example, true hashes to 1, which becomes 397 before
                // the offset's hash is mixed in.
                hashCode = (hashCode * 397) ^ DepthOfFieldOffset.GetHashCode();
                hashCode = (hashCode * 397) ^ FocusDistance.GetHashCode();
                hashCode = (hashCode * 397) ^ FOVAngle.GetHashCode();
                hashCode = (hashCode * 397) ^ FOVLength.GetHashCode();
                hashCode = (hashCode * 397) ^ FOVHeight.GetHashCode();
                hashCode = (hashCode * 397) ^ FocalLength.GetHashCode();
                hashCode = (hashCode * 397) ^ AspectRatio.GetHashCode();
                hashCode = (hashCode * 397) ^ DataValid.GetHashCode();
                return hashCode;
            }
        }
    }
}
