/*
 * Holds a color as four floats, normally 0 to 1, and converts it to and from integer 0–255
 * channels, packed ints, double or int arrays, Maths.Color and strings. The lowercase float fields
 * are the stored state, and the uppercase int properties scale them by 255 on every get and set.
 * Because the floats carry JsonIgnore, Json.NET serializes only the integer channels. Equality
 * depends on the path used: the == and != operators look at red, green and blue only, while Equals
 * also checks alpha, and GetHashCode hashes the truncated integer string.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace FireRender.Types.Data
{
    public struct ColorData
    {
        [JsonIgnore]
        public float r { get; private set; }
        [JsonIgnore]
        public float g { get; private set; }
        [JsonIgnore]
        public float b { get; private set; }
        [JsonIgnore]
        public float a { get; private set; }

        /// <summary>
        /// Getters truncate rather than round, so r = 0.5 gives 127 (from 127.5). Setters divide by
        /// 255, so R = 128 stores about 0.50196. Values outside 0–255 are not clamped either way.
        /// </summary>
        public int R { get { return (int)(r * (float)byte.MaxValue); } set { r = value / (float)byte.MaxValue; } }
        public int G { get { return (int)(g * (float)byte.MaxValue); } set { g = value / (float)byte.MaxValue; } }
        public int B { get { return (int)(b * (float)byte.MaxValue); } set { b = value / (float)byte.MaxValue; } }
        public int A { get { return (int)(a * (float)byte.MaxValue); } set { a = value / (float)byte.MaxValue; } }

        public ColorData(float _r, float _g, float _b, float _a = 0f)
        {
            r = _r;
            g = _g;
            b = _b;
            a = _a;
        }

        public ColorData(int _R, int _G, int _B, int _A = 0)
        {
            // Every field must be definitely assigned before a struct constructor may call the
            // R/G/B/A setters below.
            r = g = b = a = 1f;
            R = _R;
            G = _G;
            B = _B;
            A = _A;
        }

        /// <summary>
        /// Needs at least three elements or indexing throws. Alpha stays 1 unless exactly four are
        /// given, whereas the float constructor's alpha defaults to 0.
        /// </summary>
        public ColorData(double[] array)
        {
            r = (float)array[0];
            g = (float)array[1];
            b = (float)array[2];
            a = 1f;
            if (array.Length == 4)
            {
                a = (float)array[3];
            }
        }

        public ColorData(int[] array)
        {
            // Starting every field at 1f satisfies struct assignment, and it also leaves alpha
            // reading as 255 when the array has only three entries.
            r = g = b = a = 1f;
            R = array[0];
            G = array[1];
            B = array[2];
            if (array.Length == 4)
            {
                A = array[3];
            }
        }

        /// <summary>
        /// Alpha is the top byte and red the lowest, so 0xFF0000FF (as an int) gives a = 1, b = 0,
        /// g = 0, r = 1.
        /// </summary>
        public ColorData(int abgr)
        {
            a = (float)((byte)(abgr >> 24)) / (float)byte.MaxValue;
            b = (float)((byte)(abgr >> 16)) / (float)byte.MaxValue;
            g = (float)((byte)(abgr >> 8)) / (float)byte.MaxValue;
            r = (float)((byte)(abgr >> 0)) / (float)byte.MaxValue;
        }

        public ColorData(Maths.Color color)
        {
            a = color.A;
            r = color.R;
            g = color.G;
            b = color.B;
        }

        /// <summary>
        /// Packs the bytes with BitConverter, which follows the machine byte order. On a
        /// little-endian machine r lands in the lowest byte and the top byte is 0, so (255, 0, 128)
        /// yields 0x008000FF.
        /// </summary>
        public static int FromRGBToIntRGB(byte r, byte g, byte b)
        {
            return BitConverter.ToInt32(new byte[]{
                r,
                g,
                b,
                0
            }, 0);
        }

        public float[] RGB()
        {
            return new float[]{
                r,
                g,
                b
            };
        }

        public float[] RGBA()
        {
            return new float[]{
                r,
                g,
                b,
                a
            };
        }

        public float[] ARGB()
        {
            return new float[]{
                a,
                r,
                g,
                b
            };
        }

        public int ToInt()
        {
            // Channels above 255 wrap when cast to byte, and alpha is dropped.
            return FromRGBToIntRGB((byte)this.R, (byte)this.G, (byte)this.B);
        }

        public override string ToString()
        {
            return string.Format("{0};{1};{2};{3}", this.R, this.G, this.B, this.A);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot in every locale. White gives
        /// 1.000000,1.000000,1.000000, and alpha is omitted.
        /// </summary>
        public string toNormalizedColorString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F6},{1:F6},{2:F6}", r, g, b);
        }

        /// <summary>
        /// Scales alpha along with the color channels. Dividing by 0 yields infinities or NaN
        /// rather than throwing, since the math is float.
        /// </summary>
        public static ColorData operator *(ColorData c, float v)
        {
            return new ColorData(c.r * v, c.g * v, c.b * v, c.a * v);
        }

        public static ColorData operator /(ColorData c, float v)
        {
            return new ColorData(c.r / v, c.g / v, c.b / v, c.a / v);
        }

        public static bool operator ==(ColorData t, ColorData o)
        {
            return t.r == o.r && t.g == o.g && t.b == o.b;
        }

        public static bool operator !=(ColorData t, ColorData o)
        {
            return t.r != o.r || t.g != o.g || t.b != o.b;
        }

        public override bool Equals(object obj)
        {
            bool result;
            if ((object)this == obj)
            {
                result = true;
            }
            else if (obj is ColorData)
            {
                ColorData rhs = (ColorData)obj;
                result = (this.r == rhs.r && this.g == rhs.g && this.b == rhs.b && this.a == rhs.a);
            }
            else
            {
                result = false;
            }
            return result;
        }

        public override int GetHashCode()
        {
            // Hashes the R;G;B;A integer string, so colors whose floats differ by less than one
            // 1/255 step can share a hash.
            return this.ToString().GetHashCode();
        }

        public Maths.Color ToColor()
        {
            return new Maths.Color(r, g, b, a);
        }

        /// <summary>
        /// The three-argument constructor leaves alpha at 0, so White, like the other colors here,
        /// has alpha 0.
        /// </summary>
        public static ColorData White = new ColorData(1f, 1f, 1f);
        public static ColorData Black = new ColorData(0f, 0f, 0f, 0f);

        public static ColorData Red = new ColorData(1f, 0f, 0f, 0f);
        public static ColorData Green = new ColorData(0f, 1f, 0f, 0f);
        public static ColorData Blue = new ColorData(0f, 0f, 1f, 0f);
    }
}
