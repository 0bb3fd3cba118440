/*
 * Adds the normalization effect, which FromData always enables through the base Enable with no
 * extra parameters and reports as active.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    public class RprNormalization : RprPostEffect
    {
        public RprNormalization(RprContext context) : base(context, PostEffectType.NORMALIZATION)
        { }

        public override bool FromData(PostProcessData data)
        {
            Enable(data);
            
            return true;
        }
    }
}
