/*
 * Enables photolinear tone mapping only when the data selects it, writing the operator type and
 * its three parameters as context parameters rather than on the post effect itself.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    public class RprPhotolinearToneMapping : RprPostEffect
    {
        public RprPhotolinearToneMapping(RprContext context) : base(context, PostEffectType.TONE_MAP) { }
        
        public override bool FromData(PostProcessData data)
        {
            if (data.ToneMapping.Type == ToneMappingType.Photolinear)
            {
                Enable(data);

                return true;
            }

            return false;
        }

        /// <summary>
        /// The context holds a single tone mapping type. RprPostEffects disables every effect
        /// before enabling any, so this reset to NONE runs before the selected mapper writes its
        /// own type.
        /// </summary>
        public override void Disable()
        {
            base.Disable();
            ContextSetParameter1u(Context.Ptr, "tonemapping.type", ToneMappingOperator.NONE);
        }

        protected override void Enable(PostProcessData data)
        {
            base.Enable(data);

            var tmData = data.ToneMapping.Photolinear;

            // The type is set first, then the photolinear sensitivity, exposure and f-stop are
            // written as floats converted from the data's values.
            ContextSetParameter1u(Context.Ptr, "tonemapping.type", ToneMappingOperator.PHOTOLINEAR);
            ContextSetParameter1f(Context.Ptr, "tonemapping.photolinear.sensitivity", (float)tmData.Sensitivity);
            ContextSetParameter1f(Context.Ptr, "tonemapping.photolinear.exposure", (float)tmData.Exposure);
            ContextSetParameter1f(Context.Ptr, "tonemapping.photolinear.fstop", (float)tmData.FStop);
        }
    }
}
