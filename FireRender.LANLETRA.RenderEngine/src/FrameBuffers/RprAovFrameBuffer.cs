/*
 * Binds a frame buffer to one render output channel. The constructor marks every channel except
 * COLOR as normalize-only, and each resize re-binds the new buffer to that channel in the context.
 */
using FireRender.LANLETRA.RenderEngine.Core;

namespace FireRender.LANLETRA.RenderEngine.FrameBuffers
{
    public class RprAovFrameBuffer : RprFrameBuffer
    {
        private Rpr.Aov _aov;

        public RprAovFrameBuffer(RprContext context, Rpr.Aov aov, bool requiresResolve, bool applyLevels)
            : base(context, requiresResolve, applyLevels)
        {
            _aov = aov;

            NormalizeOnly = _aov != Rpr.Aov.COLOR;
        }

        protected override void ResizeBuffers()
        {
            base.ResizeBuffers();

            Rpr.ContextSetAOV(Context.Ptr, _aov, Ptr);
        }
    }
}
