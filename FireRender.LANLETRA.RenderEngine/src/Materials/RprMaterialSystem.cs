using FireRender.LANLETRA.RenderEngine.Core;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    /// <summary>
    /// RPR material system
    /// </summary>
    public class RprMaterialSystem : RprObject
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="context">RPR context</param>
        public RprMaterialSystem(RprContext context)
        {
            // The created handle goes into _ptr and is released through RprObject disposal.
            Rpr.ContextCreateMaterialSystem(context.Ptr, 0, out _ptr);
        }
    }
}
