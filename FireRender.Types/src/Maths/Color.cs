using System;

namespace FireRender.Types.Maths
{
    /// <summary>
    /// Floating-point RGBA colour, nominally 0 to 1 per channel.
    /// </summary>
    public struct Color : IEquatable<Color>
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>
        /// Takes R, G, B and, when present, A from the array; a three-channel array is opaque.
        /// </summary>
        public Color(float[] rgba)
            : this(rgba[0], rgba[1], rgba[2], rgba.Length > 3 ? rgba[3] : 1f)
        {
        }

        public static bool NearlyEquals(Color a, Color b)
        {
            return Compare.IsEqual(a.R, b.R) && Compare.IsEqual(a.G, b.G) && Compare.IsEqual(a.B, b.B) && Compare.IsEqual(a.A, b.A);
        }

        /// <summary>
        /// Scales all four channels.
        /// </summary>
        public static Color operator *(Color c, float f) => new Color(c.R * f, c.G * f, c.B * f, c.A * f);

        public static Color operator /(Color c, float f) => new Color(c.R / f, c.G / f, c.B / f, c.A / f);

        /// <summary>
        /// Bytes R, G, B, A, each channel clamped to 0..1 and rounded to 0..255.
        /// </summary>
        public byte[] To32BitRGBA()
        {
            return new[] { ToByte(R), ToByte(G), ToByte(B), ToByte(A) };
        }

        /// <summary>
        /// The 32-bit form as hex, e.g. opaque red gives "FF0000FF".
        /// </summary>
        public string ToString32BitRgba()
        {
            return BitConverter.ToString(To32BitRGBA()).Replace("-", "");
        }

        public bool Equals(Color other) => R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);

        public override bool Equals(object obj) => obj is Color other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                return (((R.GetHashCode() * 53) ^ G.GetHashCode()) * 53 ^ B.GetHashCode()) * 53 ^ A.GetHashCode();
            }
        }

        public override string ToString() => $"({R}, {G}, {B}, {A})";

        private static byte ToByte(float value) => (byte)Math.Round(Maths.Clamp(value, 0f, 1f) * 255f);
    }
}
