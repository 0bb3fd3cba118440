/*
 * Carries one 32 bpp pixel snapshot together with the scaled width, height and scale of its source
 * buffer; Dispose only drops the array.
 */
using System;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
    public class RprFrameBufferData32 : IDisposable
    {
        public byte[] Pixels;
        public int Width;
        public int Height;
        public float Scale;

        public bool IsValid => Pixels != null;
        
        public RprFrameBufferData32()
        {
            
        }

        /// <summary>
        /// Pixels is null when the source needs a resolve that has not yet run, which makes IsValid
        /// false.
        /// </summary>
        public RprFrameBufferData32(byte[] pixels, RprFrameBuffer frameBuffer)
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
    }
}
