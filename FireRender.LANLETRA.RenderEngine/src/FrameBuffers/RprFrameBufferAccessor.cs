using System.Collections.Generic;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
    /// <summary>
    /// Accessor for the AOVs produced by our renderer to ensure thread safety between accessing and updating AOVs.
    /// </summary>
    public class RprFrameBufferAccessor  
    {
        /// <summary>
        /// These dictionaries are shared with the manager, not copied, so a read sees whatever
        /// buffers the manager holds at that moment.
        /// </summary>
        private readonly Dictionary<Aov, RprAovFrameBuffer> _aovs;
        
        private readonly Dictionary<string, RprCompositeFrameBuffer> _composites;
        
        /// <summary>
        /// Construct an accessor for the specified frame buffers.
        /// </summary>
        internal RprFrameBufferAccessor(
            Dictionary<Aov, RprAovFrameBuffer> aovs,
            Dictionary<string, RprCompositeFrameBuffer> composites)
        {
            _aovs = aovs;
            _composites = composites;
        }

        /// <summary>
        /// Lock and acquire an AOV frame buffer in float format.
        /// </summary>
        public RprFrameBufferData128 GetAovData128(Aov aov, float[] dest = null)
        {
            // The indexer throws KeyNotFoundException for an AOV that was never registered; only
            // COLOR always exists.
            var fb = _aovs[aov];
            // The data can be null if the buffer requires a resolve and has not been resolved yet,
            // so check IsValid on the result.
            return new RprFrameBufferData128(fb.GetData128(dest), fb);
        }
        
        /// <summary>
        /// Lock and acquire an AOV frame buffer in Bitmap format.
        /// </summary>
        public RprFrameBufferData32 GetAovData32(Aov aov, byte[] dest = null)
        {
            var fb = _aovs[aov];
            return new RprFrameBufferData32(fb.GetData32(dest), fb);
        }

        /// <summary>
        /// Lock and acquire a composite frame buffer in float format.
        /// </summary>
        public RprFrameBufferData128 GetCompositeData128(string name, float[] dest = null)
        {
            // An unknown composite name throws here, unlike IsCompositeFrameAvailable, which
            // returns false.
            var fb = _composites[name];
            return new RprFrameBufferData128(fb.GetData128(dest), fb);
        }
        
        /// <summary>
        /// Lock and acquire a composite frame buffer in Bitmap format.
        /// </summary>
        public RprFrameBufferData32 GetCompositeData32(string name, byte[] dest = null)
        {
            var fb = _composites[name];
            return new RprFrameBufferData32(fb.GetData32(dest), fb);
        }
    }
}
