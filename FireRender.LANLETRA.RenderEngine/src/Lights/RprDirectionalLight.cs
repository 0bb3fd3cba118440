using System;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Lights
{
    /// <summary>
    /// RPR directional light
    /// </summary>
    public class RprDirectionalLight : RprLight
    {
        /// <summary>
        /// Intensity multiplier for converting RPR intensity to practical one (empirical value)
        /// </summary>
        private const float IntensityMultiplier = 2.0f;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">RPR context</param>
        public RprDirectionalLight(RprContext context)
            : base(context)
        {
            Rpr.ContextCreateDirectionalLight(context.Ptr, out _ptr);
        }

        /// <summary>
        /// Set directional light coordinates from camera
        /// </summary>
        /// <param name="elevation"></param>
        /// <param name="azimuth"></param>
        public void SetCoordinates(float elevation, float azimuth)
        {
            // Negated angles turn the light to face along the input direction; yaw comes first in
            // the product, then pitch.
            float[] yawMatrix = Matrix.RotationByYGenerate(-azimuth);
            float[] pitchMatrix = Matrix.RotationByXGenerate(-elevation);

            // Compute product
            float[] matOut = Matrix.Matrix4x4Multiply(yawMatrix, pitchMatrix);
            Rpr.LightSetTransform(Ptr, true, matOut);
        }

        /// <summary>
        /// Set directional light radiant power
        /// </summary>
        /// <param name="color"></param>
        public void SetRadiantPower(Color color)
        {
            Rpr.DirectionalLightSetRadiantPower3f(Ptr, color.R, color.G, color.B);
        }

        /// <summary>
        /// Set directional light specific shadow softness parameter
        /// </summary>
        /// <param name="softness"></param>
        public void SetShadowSoftness(float softness)
        {
            Rpr.DirectionalLightSetShadowSoftness(Ptr, softness);
        }

        #region RprLight overrides

        /// <summary>
        /// Set intensity (Radiant power), RPR object has property, but can't get value, so keep by code
        /// </summary>
        /// <param name="data"></param>
        protected override void SetIntensity(LightData data)
        {
            // Example: intensity 1 and white colour give radiant power 2 per channel.
            var intensity = data.Intensity * IntensityMultiplier;
            var color = data.Color * intensity;
            SetRadiantPower(color);
        }

        /// <summary>
        /// Set OSS transform for Props
        /// </summary>
        /// <param name="data"></param>
        /// <param name="inverseView">Inverse view matrix, RPR directional light does not effect on rotation</param>
        protected override void SetTransform(LightData data, Matrix inverseView)
        {
            // Change in to calculation of elevation and azimuth, because RPR rotation of directional light has threshold
            var direction = -data.Direction;
            if (data.IsViewIndependent)
            {
                direction = inverseView.TransformVector(direction);
            }

            // acos of Y gives the angle from straight up; subtracting 90 turns it into elevation.
            // Example: Y = 1 gives -(0 - 90) = 90. Y outside [-1, 1] yields NaN, so the direction
            // must be normalised.
            float elevation = -(Maths.ToDegrees(Math.Acos(direction.Y)) - 90);
            // Azimuth is measured around Y from +Z toward +X; Atan2 handles the zero-Z case.
            float azimuth = -Maths.ToDegrees(Math.Atan2(direction.X, direction.Z));
            SetCoordinates(elevation, azimuth);
        }

        #endregion
    }
}
