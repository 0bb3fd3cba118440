using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.PostEffects
{
    /// <summary>
    /// Note: there is not a directly analogous quality in Radeon Pro Render,
    /// but technically we should still use WHITE_BALANCE to avoid an extra post effect
    /// </summary>
    public class RprOutputLevels : RprPostEffect
    {
        /// <summary>
        /// This shares the WHITE_BALANCE effect type with RprWhiteBalance, so both wrap the same
        /// kind of engine effect.
        /// </summary>
        public RprOutputLevels(RprContext context) : base(context, PostEffectType.WHITE_BALANCE)
        { }

        /// <summary>
        /// This only reports whether output levels are active and never calls Enable, so no
        /// parameters are set here.
        /// </summary>
        public override bool FromData(PostProcessData data)
        {
            if (data.OutputLevels.State != OutputLevelsCurrentState.Off)
            {
                return true;
            }

            return false;
        }

        protected override void Enable(PostProcessData data)
        {
            base.Enable(data);

            var olData = data.OutputLevels;
            switch (olData.State)
            {
                // The multiplied state gets no parameters here, because simple tone mapping
                // carries the scaling.
                case OutputLevelsCurrentState.Multiplied:
                    //Actually implemented with Simple Tone Mapping

                    break;
                case OutputLevelsCurrentState.Remapped:
                    // Radeon Pro Render regrettably does not have this as a post effect

                    break;
            }
        }
    }
}
