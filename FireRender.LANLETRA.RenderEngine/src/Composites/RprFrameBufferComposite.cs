/*
 * A composite node whose value is read from a frame buffer bound through SetFrameBuffer. This lets
 * rendered output feed other composite nodes.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.FrameBuffers;

namespace FireRender.LANLETRA.RenderEngine.Composites
{
	public class RprFrameBufferComposite : RprComposite
	{
		public RprFrameBufferComposite(RprContext context)
			: base(context, Rpr.CompositeType.FRAMEBUFFER)
		{
		}

		public void SetFrameBuffer(RprFrameBuffer frameBuffer)
		{
			Rpr.CompositeSetInputFb(Ptr, "framebuffer.input", frameBuffer.Ptr);
		}
	}
}
