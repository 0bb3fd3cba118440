using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Lights
{
    /// <summary>
    /// RPR light
    /// </summary>
    public abstract class RprLight : RprObject
    {
        /// <summary>
        /// RPR context
        /// </summary>
        private RprContext _context;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context"></param>
        public RprLight(RprContext context)
        {
            // The context is kept so Dispose can detach this light from its scene.
            _context = context;
        }

        /// <summary>
        /// Set data to the light
        /// </summary>
        /// <param name="data">Light data</param>
        /// <param name="inverseView">View inverse matrix</param>
        public virtual void FromData(LightData data, Matrix inverseView)
        {
            // Intensity is set before transform; the spot light also sets its cone there.
            SetIntensity(data);
            SetTransform(data, inverseView);
        }

        /// <summary>
        /// Set intensity
        /// </summary>
        /// <param name="data">Light data</param>
        protected abstract void SetIntensity(LightData data);

        /// <summary>
        /// Set transform
        /// </summary>
        /// <param name="data">Light data</param>
        /// <param name="inverseView">View inverse matrix</param>
        protected abstract void SetTransform(LightData data, Matrix inverseView);

        /// <summary>
        /// Dispose and release resources
        /// </summary>
        public override void Dispose()
        {
            // The light is detached before its handle is released so the scene never holds a
            // deleted light.
            _context.Scene.DetachLight(this);
            base.Dispose();
        }
    }
}
