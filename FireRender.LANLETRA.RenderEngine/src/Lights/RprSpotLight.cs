using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Lights
{
    /// <summary>
    /// RPR spot light
    /// </summary>
    public class RprSpotLight : RprLight
    {
        /// <summary>
        /// Intensity multiplier for converting RPR intensity to practical one (empirical value)
        /// </summary>
        private const float IntensityMultiplier = 0.02f;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">RPR context</param>
        public RprSpotLight(RprContext context)
            : base(context)
        {
            Rpr.ContextCreateSpotLight(context.Ptr, out _ptr);
        }

        /// <summary>
        /// Set RPR intensity from data
        /// </summary>
        /// <param name="data"></param>
        protected override void SetIntensity(LightData data)
        {
            // Example: intensity 100 and white colour give radiant power 2 per channel, ten times
            // a point light's factor.
            var intensity = data.Intensity * IntensityMultiplier;
            var color = data.Color * intensity;
            // Cone angles are set together with power, so a changed angle is applied through
            // SetIntensity.
            Rpr.SpotLightSetRadiantPower3f(Ptr, color.R, color.G, color.B);
            // Set inner cone equal to the outer
            Rpr.SpotLightSetConeShape(Ptr, data.Angle, data.Angle);
        }

        /// <summary>
        /// Set RPR transform from data
        /// </summary>
        /// <param name="data"></param>
        /// <param name="inverseView">Inverse view matrix</param>
        protected override void SetTransform(LightData data, Matrix inverseView)
        {
            var position = data.Position;
            var direction = data.Direction;
            if (data.IsViewIndependent)
            {
                position = inverseView.TransformPoint(position);
                // Direction uses TransformVector so the camera translation does not move it.
                direction = inverseView.TransformVector(direction);
            }

            // The light is oriented along the direction from the given position.
            Rpr.LightSetTransform(Ptr, true, Matrix.LookAt(direction, position));
        }
    }
}
