/*
 * Enables the simple tone map effect only when the data selects simple tone mapping, then sets its
 * exposure and contrast.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    public class RprSimpleToneMapping : RprPostEffect
    {
        public RprSimpleToneMapping(RprContext context) : base(context, PostEffectType.SIMPLE_TONEMAP)
        { }

        public override bool FromData(PostProcessData data)
        {
            if (data.ToneMapping.Type == ToneMappingType.Simple)
            {
                Enable(data);

                return true;
            }

            return false;
        }

        protected override void Enable(PostProcessData data)
        {
            base.Enable(data);

            var tmData = data.ToneMapping.Simple;
            // Unlike the other tone mappers, these values go on this effect's own handle, not on
            // the context.
            PostEffectSetParameter1f(Ptr, "exposure", (float)tmData.Exposure);
            PostEffectSetParameter1f(Ptr, "contrast", (float)tmData.Contrast);
        }
    }
}
