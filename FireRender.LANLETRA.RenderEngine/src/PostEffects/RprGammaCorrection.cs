/*
 * Applies gamma correction by turning the effect on and writing the display gamma to the context
 * as a float.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    public class RprGammaCorrection : RprPostEffect
    {
        public RprGammaCorrection(RprContext context) : base(context, PostEffectType.GAMMA_CORRECTION)
        { }

        /// <summary>
        /// This ignores whether the data asks for gamma correction. It always enables the effect
        /// and reports true.
        /// </summary>
        public override bool FromData(PostProcessData data)
        {
            Enable(data);

            return true;
        }

        protected override void Enable(PostProcessData data)
        {
            base.Enable(data);

            var displayGamma = (float)data.GammaCorrection.DisplayGamma;

            // We need to add something to keep Radeon's post effect from assuming default of 2.2
            if (displayGamma == 1.0f)
            {
                // A gamma of exactly 1.0 is sent as 1.0001, and every other value passes through
                // unchanged.
                displayGamma = 1.0001f;
            }

            ContextSetParameter1f(Context.Ptr, "displaygamma", displayGamma);
        }
    }
}
