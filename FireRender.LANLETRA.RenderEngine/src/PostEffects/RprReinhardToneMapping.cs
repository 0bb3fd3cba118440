/*
 * Enables Reinhard tone mapping only when the data selects it, setting the REINHARD02 operator and
 * its burn, prescale and postscale as context parameters.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    public class RprReinhardToneMapping : RprPostEffect
    {
        public RprReinhardToneMapping(RprContext context) : base(context, PostEffectType.TONE_MAP)
        { }
        
        public override bool FromData(PostProcessData data)
        {
            if (data.ToneMapping.Type == ToneMappingType.Reinhard)
            {
                Enable(data);

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// This resets the shared context tone mapping type to NONE. Because all effects are
        /// disabled before any is enabled, it cannot overwrite the photolinear setting.
        /// </summary>
        public override void Disable()
        {
            base.Disable();
            ContextSetParameter1u(Context.Ptr, "tonemapping.type", ToneMappingOperator.NONE);
        }

        protected override void Enable(PostProcessData data)
        {
            base.Enable(data);

            var tmData = data.ToneMapping.Reinhard;

            // The operator type is written before its three float parameters, which come from the
            // data's Reinhard values.
            ContextSetParameter1u(Context.Ptr, "tonemapping.type", ToneMappingOperator.REINHARD02);
            ContextSetParameter1f(Context.Ptr, "tonemapping.reinhard02.burn", (float)tmData.Burn);
            ContextSetParameter1f(Context.Ptr, "tonemapping.reinhard02.prescale", (float)tmData.PreScale);
            ContextSetParameter1f(Context.Ptr, "tonemapping.reinhard02.postscale", (float)tmData.PostScale);
        }
    }
}
