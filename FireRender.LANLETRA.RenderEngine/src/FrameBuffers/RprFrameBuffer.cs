using System;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
    /// <summary>
    /// Represents an RPR frame buffer.
    ///
    /// Handles resizing of the frame buffers when necessary, and allows downsizing through SetScale().
    /// Can optionally apply output levels.
    ///
    /// This class is a base class to support AOVs, composites and the final output.
    /// </summary>
    public class RprFrameBuffer : RprObject
    {
        private uint _width;
        private uint _height;
        
        private float _scale = 1.0f;
        
        private bool _resolved;

        private uint _bufferLength;
        
        private IntPtr _resolvedPtr = IntPtr.Zero;
        
        private bool _pixelsInvalid;
        private float[] _pixels;

        private OutputLevelsData _levels;
        
        public float Scale => _scale;

        /// <summary>
        /// The width is scaled and truncated. For example, 1600 * 0.25 gives 400, and 1001 * 0.25
        /// gives 250.
        /// </summary>
        public int Width => (int) (_width * _scale);

        public int Height => (int) (_height * _scale);
        
        public bool HasPixels => _pixels != null;

        protected RprContext Context { get; }
        
        /// <summary>
        /// Do we need to call rprResole on this buffer? This is true for color AOVs.
        /// </summary>
        protected bool RequiresResolve { get; set; }

        /// <summary>
        /// When resolving, do we need to normalize the values?
        /// </summary>
        protected bool NormalizeOnly { get; set; }

        /// <summary>
        /// When accessing this buffer do we need to apply output levels?
        /// </summary>
        protected bool ApplyLevels { get; }

        public RprFrameBuffer(RprContext context, bool requiresResolve, bool applyLevels = false)
        {
            Context = context;
            RequiresResolve = requiresResolve;
            ApplyLevels = applyLevels;
        }

        public override void Dispose()
        { 
            base.Dispose();

            // The native handles are freed after the base dispose. DeleteBuffers also clears the
            // cached pixels.
            DeleteBuffers();
        }
        
        /// <summary>
        /// Set the resolution of the buffer.
        /// </summary>
        public bool SetSize(uint width, uint height)
        {
            var changed = (_width != width || _height != height);

            _width = width;
            _height = height;

            if (changed)
            {
                ResizeBuffers();
            }
            
            return changed;
        }

        /// <summary>
        /// Set the scale of the buffer. Useful for temporarily downsizing the buffer
        /// to optimize live renders.
        /// </summary>
        public void SetScale(float scale)
        {
            // An exact float comparison: any new scale value triggers a native reallocation and
            // clears the buffers.
            var resize = _scale != scale;
            _scale = scale;

            if (resize)
            {
                ResizeBuffers();
            }
        }

        public void SetLevels(OutputLevelsData levels)
        {
            _levels = levels;

            if (ApplyLevels)
            {
                // Only buffers that apply levels must rebuild their cached 32-bit pixels when the
                // levels change.
                _pixelsInvalid = true;
            }
        }

        public void Clear()
        {
            FrameBufferClear(Ptr);

            if (RequiresResolve)
            {
                FrameBufferClear(_resolvedPtr);
            }

            _resolved = false;
        }

        public virtual void Resolve()
        {
            // The cached pixels are marked stale on every resolve, even when no native resolve
            // runs.
            _pixelsInvalid = true;

            if (RequiresResolve)
            {
                ContextResolveFrameBuffer(Context.Ptr, Ptr, _resolvedPtr, NormalizeOnly);
                _resolved = true;
            }
        }
        
        /// <summary>
        /// Retrieve the pixels for this frame buffer in 128 bpp (i.e. floating point).
        /// </summary>
        public float[] GetData128(float[] dest)
        {
            // Returns null until the first resolve after a resize or clear, because reading the
            // unresolved copy would give stale data.
            if (RequiresResolve && !_resolved)
            {
                return null;
            }

            // A caller's array is reused only when its length matches exactly. Otherwise a new
            // array is allocated and returned.
            if (dest == null || dest.Length != _bufferLength)
            {
                dest = new float[_bufferLength];
            }

            ReadRprPixels(dest);
            ApplyOutputLevels(dest);

            return dest;
        }
        
        /// <summary>
        /// Retrieve the pixels for this frame buffer in 32 bpp (i.e. integer bitmap).
        /// </summary>
        public byte[] GetData32(byte[] dest)
        {
            if (RequiresResolve && !_resolved)
            {
                return null;
            }

            if (dest == null || dest.Length != _bufferLength)
            {
                dest = new byte[_bufferLength];
            }

            // Works from the cached float pixels, which are refreshed only when marked stale, so
            // repeated bitmap reads avoid going back to native memory.
            UpdatePixels128();
            ConvertTo32Bpp(dest);

            return dest;
        }

        protected virtual void ResizeBuffers()
        {
            DeleteBuffers();
            var desc = new FrameBufferDesc();
            desc.Width = (uint) (_width * _scale);
            desc.Height = (uint) (_height * _scale); 
            
            // Four components per pixel. For example, 400x300 gives 480000 floats, and the same
            // count is used for bytes in the 32-bit output.
            _bufferLength = desc.Width * desc.Height * 4;

            var format = new ImageFormat();
            format.NumComponents = 4;
            format.Type = (uint)ComponentType.FLOAT32;
            
            ContextCreateFrameBuffer(Context.Ptr, format, ref desc, out _ptr);
          
            if (RequiresResolve)
            {
                ContextCreateFrameBuffer(Context.Ptr, format, ref desc, out _resolvedPtr);
            }

            // New native buffers are cleared before use, and _resolved is reset, so reads return
            // null until the next resolve.
            Clear();
        }
        
        private void DeleteBuffers()
        {
            ObjectDelete(ref _ptr);
            ObjectDelete(ref _resolvedPtr);

            // The cache is rebuilt on the next read.
            _pixels = null;
            _pixelsInvalid = true;
        }

        private void UpdatePixels128()
        {
            if (!_pixelsInvalid)
            {
                return;
            }
            
            // GetData128 applies the output levels to the cache, so the bitmap output already
            // includes them.
            _pixels = GetData128(_pixels);
            _pixelsInvalid = false;
        }
        
        private unsafe void ReadRprPixels(float[] dest)
        {
            // The length is converted to long before multiplying by 4 bytes, so large buffers do
            // not overflow uint.
            var byteSize = (long)_bufferLength * sizeof(float);
            
            // Taking the address of dest[0] throws when _bufferLength is 0, which happens when the
            // scaled size truncates to 0.
            fixed (float* destPtr = &dest[0])
            {
                // Buffers that require a resolve are read from their resolved copy, and all others
                // from the raw buffer.
                FrameBufferGetInfo(RequiresResolve ? _resolvedPtr : Ptr, FrameBuffer.DATA, byteSize, (IntPtr)destPtr, out byteSize);
            }
        }
        
        /// <summary>
        /// After pixels have been read into the destination frame buffer, apply any changes necessary by output levels.
        /// We don't want to change our actual frame buffers, as that would change interactivity.
        /// </summary>
        private void ApplyOutputLevels(float[] pixels)
        {
            if (!ApplyLevels || _levels is null)
            {
                return;
            }

            switch (_levels.State)
            {
                case OutputLevelsCurrentState.BlackWhiteLevels:
                    // Levels are stored as percentages. For example, black 10 and white 90 become
                    // 0.1 and 0.9.
                    ApplyBlackWhiteLevels(pixels, (float) (_levels.BlackLevel / 100.0), (float) (_levels.WhiteLevel / 100.0));
                    break;

                case OutputLevelsCurrentState.RgbLevels:
                    ApplyRgbLevels(pixels, (float) (_levels.RedLevel / 100.0), (float) (_levels.GreenLevel / 100.0), (float) (_levels.BlueLevel / 100.0));
                    break;
            }
        }
        
        private void ApplyRgbLevels(float[] pixels, float red, float green, float blue)
        {
            // optimize for common case
            if (red == 1 && green == 1 && blue == 1)
            {
                return;
            }

            var length = pixels.Length;
            
            for (var i = 0; i < length; i += 4)
            {
                // Alpha at i+3 is left unchanged, and the rgb values are not clamped.
                pixels[i] *= red;
                pixels[i+1] *= green;
                pixels[i+2] *= blue;
            }
        }
        
        private void ApplyBlackWhiteLevels(float[] pixels, float black, float white)
        {
            // optimize for common case
            if (white == 1 && black == 0)
            {
                return;
            }

            // Maps 0..1 onto black..white and clamps to 0..1. For example, with black 0.1 and
            // white 0.9, a value of 0.5 becomes 0.5*0.8 + 0.1 = 0.5.
            var range = white - black;
            var length = pixels.Length;
            
            for (var i = 0; i < length; i += 4)
            {
                pixels[i] = Math.Max(0, Math.Min(1, pixels[i] * range + black));
                pixels[i+1] = Math.Max(0, Math.Min(1, pixels[i+1] * range + black));
                pixels[i+2] = Math.Max(0, Math.Min(1, pixels[i+2] * range + black));
            }
        }

        private void ConvertTo32Bpp(byte[] dest)
        {
            for (var i = 0u; i < _bufferLength; i += 4)
            {
                // Red and blue are swapped to give blue, green, red, alpha order. Values above 1
                // are capped at 255, and alpha is always 255.
                dest[i + 0] = (byte) Math.Min(255, _pixels[i + 2] * 255);
                dest[i + 1] = (byte) Math.Min(255, _pixels[i + 1] * 255);
                dest[i + 2] = (byte) Math.Min(255, _pixels[i + 0] * 255);
                dest[i + 3] = 255;
            }
        }
    }
}
