using FireRender.LANLETRA.RenderEngine.Core;

namespace FireRender.LANLETRA.RenderEngine.Cameras
{
	/// <summary>
	/// The camera the caller activates while orbiting: it takes the same view data, so the view
	/// camera keeps the last resting view.
	/// </summary>
	public class RprOrbitCamera : RprViewCamera
	{
		public RprOrbitCamera(RprContext context)
			: base(context)
		{
		}
	}
}
