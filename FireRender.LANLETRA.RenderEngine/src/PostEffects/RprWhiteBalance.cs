/*
 * Turns white balance on only when the data enables it, converting the app's colour space to the
 * renderer's enum and setting the colour space and temperature on the effect's own handle.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using Rpr = FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    public class RprWhiteBalance : RprPostEffect
    {
        public RprWhiteBalance(RprContext context) : base(context, Rpr.PostEffectType.WHITE_BALANCE)
        { }

        public override bool FromData(PostProcessData data)
        {
            if (data.WhiteBalance.Enabled)
            {
                Enable(data);

                return true;
            }

            return false;
        }

        protected override void Enable(PostProcessData data)
        {
            base.Enable(data);

            var wbData = data.WhiteBalance;

            // The conversion happens before any parameter is written, so the effect is given the
            // renderer's enum value and not the app's.
            var colorSpace = GetRprColorSpace(wbData.ColorSpace);

            Rpr.PostEffectSetParameter1u(Ptr, "colorspace", colorSpace);
            Rpr.PostEffectSetParameter1f(Ptr, "colortemp", (float)wbData.ColorTemperature);
        }

        /// <summary>
        /// Maps each known colour space one to one, for example DciP3 to DCIP3. Any value not
        /// listed also falls back to SRGB, so an unmatched value still gives the effect a valid
        /// colour space.
        /// </summary>
        private Rpr.ColorSpace GetRprColorSpace(Types.Data.ColorSpace colorSpace)
        {
            switch (colorSpace)
            {
                case Types.Data.ColorSpace.AdobeRgb:
                    return Rpr.ColorSpace.ADOBE_RGB;
                case Types.Data.ColorSpace.DciP3:
                    return Rpr.ColorSpace.DCIP3;
                case Types.Data.ColorSpace.Rec2020:
                    return Rpr.ColorSpace.REC2020;
                case Types.Data.ColorSpace.Srgb:
                    return Rpr.ColorSpace.SRGB;
                default:
                    return Rpr.ColorSpace.SRGB;
            }
        }
    }
}
