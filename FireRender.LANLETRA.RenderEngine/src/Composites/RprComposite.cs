/*
 * The base composite node: it creates a native composite of the given type, and Compute evaluates
 * the node with its bound inputs into the given frame buffer.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.FrameBuffers;

namespace FireRender.LANLETRA.RenderEngine.Composites
{
	public class RprComposite : RprObject
	{
		public RprComposite(RprContext context, Rpr.CompositeType type)
		{
			Rpr.ContextCreateComposite(context.Ptr, type, out _ptr);
		}

		public void Compute(RprFrameBuffer frameBuffer)
		{
			Rpr.CompositeCompute(Ptr, frameBuffer.Ptr);
		}
	}
}
