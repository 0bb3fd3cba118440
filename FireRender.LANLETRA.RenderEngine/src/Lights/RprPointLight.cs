using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Lights
{
    /// <summary>
    /// RPR point light
    /// </summary>
    public class RprPointLight : RprLight
    {
        /// <summary>
        /// Intensity multiplier for converting RPR intensity to practical one (empirical value)
        /// </summary>
        private const float IntensityMultiplier = 0.002f;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">RPR context</param>
        public RprPointLight(RprContext context)
            : base(context)
        {
            Rpr.ContextCreatePointLight(context.Ptr, out _ptr);
        }

        /// <summary>
        /// Set RPR intensity from data
        /// </summary>
        /// <param name="data"></param>
        protected override void SetIntensity(LightData data)
        {
            // Example: intensity 100 and white colour give radiant power 0.2 per channel.
            var intensity = data.Intensity * IntensityMultiplier;
            var color = data.Color * intensity;
            Rpr.PointLightSetRadiantPower3f(Ptr, color.R, color.G, color.B);
        }

        /// <summary>
        /// Set RPR transform from data
        /// </summary>
        /// <param name="data"></param>
        /// <param name="inverseView">Inverse view matrix</param>
        protected override void SetTransform(LightData data, Matrix inverseView)
        {
            var position = data.Position;
            if (data.IsViewIndependent)
            {
                // View-independent lights are stored in view space and follow the camera through
                // the inverse view matrix.
                position = inverseView.TransformPoint(position);
            }

            // Only position is used; a point light has no orientation.
            Rpr.LightSetTransform(Ptr, true, Matrix.Translation(position));
        }
    }
}
