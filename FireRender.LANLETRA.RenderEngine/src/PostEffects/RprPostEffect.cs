/*
 * Wraps a native post effect whose handle is created on first enable and attached to the context;
 * disabling only detaches it, so a later enable reuses the same handle, and disposal detaches
 * before the base class releases the handle.
 */
using System;

using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;

using PostEffectType = FireRender.LANLETRA.RenderEngine.Core.Rpr.PostEffectType;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    public abstract class RprPostEffect : RprObject
    {
        private PostEffectType _type;

        protected RprContext Context { get; private set; }

        public RprPostEffect(RprContext context, PostEffectType type)
        {
            this.Context = context;
            this._type = type;
        }

        public override void Dispose()
        {
            // Detach first so the context no longer holds the effect when the base releases it.
            this.Disable();
            base.Dispose();
        }

        public abstract bool FromData(PostProcessData data);

        public virtual void Disable()
        {
            if (this.Ptr != IntPtr.Zero)
            {
                Rpr.ContextDetachPostEffect(this.Context.Ptr, this.Ptr);
            }
        }

        protected virtual void Enable(PostProcessData data)
        {
            if (this.Ptr == IntPtr.Zero)
            {
                Rpr.ContextCreatePostEffect(this.Context.Ptr, this._type, out this._ptr);
            }

            Rpr.ContextAttachPostEffect(this.Context.Ptr, this.Ptr);
        }
    }
}
