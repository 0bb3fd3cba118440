using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Core;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
    /// <summary>
    /// A RprCompositeFrameBuffer is a combination of AOVs that can be
    /// computed back into a different data set.
    /// </summary>
    public abstract class RprCompositeFrameBuffer : RprFrameBuffer
    {
        /// <summary>
        /// Composites pass requiresResolve and applyLevels straight to the base, so each subclass
        /// decides whether it needs a resolved copy and output levels.
        /// </summary>
        public RprCompositeFrameBuffer(
            RprContext context,
            bool requiresResolve,
            bool applyLevels = false) : base(context, requiresResolve, applyLevels)
        {
        }

        /// <summary>
        /// The AOV frame buffers have changed (e.g. because we need to switch to the temp frame buffer).
        /// Update internalelements to reference the new frame buffers.
        /// </summary>
        public abstract void Update(Dictionary<Aov, RprAovFrameBuffer> aovs);

        /// <summary>
        /// Perform a per-pixel calculation to convert from one data set to another.
        /// </summary>
        public abstract void Compute();

        /// <summary>
        /// Compute runs before the base resolve, so the composite pixels are written into this
        /// buffer first and only then resolved and marked stale for the next read.
        /// </summary>
        public override void Resolve()
        {
            Compute();

            base.Resolve();
        }
    }
}
