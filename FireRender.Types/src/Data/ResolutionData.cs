/*
 * Pairs a width and a height, compares them by value, and derives a floating aspect ratio and a
 * reduced ratio label from them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace FireRender.Types.Data
{
    public class ResolutionData : IEquatable<ResolutionData>
    {
        public override bool Equals(object obj) => obj is ResolutionData other && Equals(other);

        /// <summary>
        /// A null left operand is handled here because calling Equals on it would throw; null
        /// equals only null.
        /// </summary>
        public static bool operator ==(ResolutionData first, ResolutionData second) 
            => (first is null) ? second is null : first.Equals(second);

        public static bool operator !=(ResolutionData first, ResolutionData second) => !(first == second);

        public bool Equals(ResolutionData other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Width.Equals(other.Width) && Height.Equals(other.Height);
        }

        public override int GetHashCode()
        {
            int hash = 47 * 53;
            hash ^= Width.GetHashCode();
            hash *= 53;
            hash ^= Height.GetHashCode();

            return hash;
        }

        public uint Width { get; set; }
        public uint Height { get; set; }
        public double AspectRatio => (double)Width / Height;
        public string Description
        {
            get
            {
                // Counts down from the smaller dimension to the first value that divides both,
                // which is their greatest common divisor. For 1920x1080 it stops at 120 and gives
                // "(16:9)". If either dimension is 0, the loop is skipped and the division throws
                // DivideByZeroException.
                uint gcd = Math.Min(Width, Height);
                while (gcd >= 1)
                {
                    if (Width % gcd == 0 && Height % gcd == 0)
                    {
                        break;
                    }

                    gcd--;
                }
                return $"({Width / gcd}:{Height / gcd})";
            }
        }

        public ResolutionData(uint width, uint height)
        {
            Width = width;
            Height = height;
        }
    }
}
