using System;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
    /// <summary>
    /// Snapshot of one buffer's float pixels, four floats per pixel, with the buffer size and scale
    /// captured at read time.
    /// </summary>
    public class RprFrameBufferData128 : IDisposable
    {
        public float[] Pixels;
        public int Width;
        public int Height;
        public float Scale;

        /// <summary>
        /// Pixels is null when the source buffer was still unresolved, or after Dispose.
        /// </summary>
        public bool IsValid => Pixels != null;
        
        public RprFrameBufferData128()
        {
        }
        
        public RprFrameBufferData128(float[] pixels, RprFrameBuffer frameBuffer)
        {
            Pixels = pixels;
            Width = frameBuffer.Width;
            Height = frameBuffer.Height;
            Scale = frameBuffer.Scale;
        }
        
        public void Dispose()
        {
            Pixels = null;
        }

        /// <summary>
        /// Return a value at point 'x, y' as a full color (rgba).
        /// </summary>
        public Color GetColor(int x, int y)
        {
            // The index is not bounds checked, so x must be below Width and y below Height. For
            // example, with Width 400, pixel (2, 1) starts at (1*400+2)*4 = 1608.
            var index = (y * Width + x) * 4;
            return new Color(Pixels[index + 0], Pixels[index + 1], Pixels[index + 2], Pixels[index + 3]);
        }
        
        /// <summary>
        /// Return a value normalized coordinates 'nx, ny' as a full color (rgba).
        /// </summary>
        public Color GetColorN(double nx, double ny)
        {
            return GetColor(ToPixel(nx, Width), ToPixel(ny, Height));
        }
        
        /// <summary>
        /// Return a value at point 'x, y' as an rgb (xyz) vector.
        /// </summary>
        public Vector3 GetValue(int x, int y) 
        {
            var index = (y * Width + x) * 4;
            return new Vector3(Pixels[index + 0], Pixels[index + 1], Pixels[index + 2]);
        }
        
        /// <summary>
        /// Return a value normalized coordinates 'nx, ny' as an rgb (xyz) vector.
        /// </summary>
        public Vector3 GetValueN(double nx, double ny)
        {
            return GetValue(ToPixel(nx, Width), ToPixel(ny, Height));
        }
        
        /// <summary>
        /// Return a normal at point 'x, y'.
        /// </summary>
        public Vector3 GetNormal(int x, int y)
        {
            var v = GetValue(x, y);
            // Normals are stored in the 0..1 range, so 0.5 is subtracted from each channel to
            // centre them on zero before normalizing. An invalid vector, or one that centres on
            // zero, is returned unchanged, which avoids dividing by zero.
            var centred = v - new Vector3(0.5f, 0.5f, 0.5f);
            return (v.IsValid && centred.Length > 0) ? centred.Normalized : v;
        }
        
        /// <summary>
        /// Return a normal at normalized coordinates 'nx, ny'.
        /// </summary>
        public Vector3 GetNormalN(double nx, double ny)
        {
            return GetNormal(ToPixel(nx, Width), ToPixel(ny, Height));
        }

        /// <summary>
        /// Return an 16-bit unsigned integer at point 'x, y'.
        /// </summary>
        public uint GetUint(int x, int y)
        {
            var value = GetColor(x, y);
            var lower = (uint)(value.R * 255);
            var upper = (uint)(value.G * 255);

            // The red channel holds the low byte and green the high byte. For example, R=1.0 and
            // G=0.5 give 255 + 127*256 = 32767.
            return lower + upper * 256;
        }
        
        public uint GetUintN(double nx, double ny)
        {
            return GetUint(ToPixel(nx, Width), ToPixel(ny, Height));
        }

        /// <summary>
        /// A coordinate of exactly 1.0 maps to the size, one past the last pixel, so it is held to
        /// the last pixel.
        /// </summary>
        private static int ToPixel(double n, int size) => Math.Min((int) (n * size), size - 1);
    }
}
