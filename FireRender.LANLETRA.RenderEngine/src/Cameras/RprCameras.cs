/*
 * Owns an orbit camera and a view camera and keeps exactly one of them active. Changes to the
 * active camera arrive through its ChangedEvent and become system changes: the system is marked
 * dirty for the next Refresh and an RprCameraChanged message is published. On refresh, Apply
 * pushes the active camera to the native side and asks for a render restart, in interactive mode
 * while the camera is moving.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Events;

namespace FireRender.LANLETRA.RenderEngine.Cameras
{
	public class RprCameras : RprSystem
	{
		public RprOrbitCamera OrbitCamera { get; private set; }
		public RprViewCamera ViewCamera { get; private set; }
		public RprCamera ActiveCamera { get; private set; }

		public RprCameras(RprRenderer renderer, IEventAggregator events)
			: base(renderer, events)
		{
			OrbitCamera = new RprOrbitCamera(Context);
			ViewCamera = new RprViewCamera(Context);

			ActivateViewCamera();
		}

		public override void Dispose()
		{
			OrbitCamera.Dispose();
			ViewCamera.Dispose();

			base.Dispose();
		}

		public void ActivateOrbitCamera()
		{
			ActivateCamera(OrbitCamera);
		}

		public void ActivateViewCamera()
		{
			ActivateCamera(ViewCamera);
		}

		protected override void Changed()
		{
			base.Changed();
			Events.Publish(new RprCameraChanged(ActiveCamera));
		}

		protected override RefreshFlags Apply()
		{
			lock (Lock)
			{
				ActiveCamera.Apply();

				RefreshFlags flags = RefreshFlags.RestartRender;

				if (ActiveCamera.Moving)
				{
					flags |= RefreshFlags.InteractiveMode;
				}

				return flags;
			}
		}

		private void OnCameraChanged(RprCamera camera)
		{
			// Events from any camera other than the active one are ignored.
			if (camera != ActiveCamera)
			{
				return;
			}

			Changed();
		}

		private void ActivateCamera(RprCamera camera)
		{
			lock (Lock)
			{
				if (ActiveCamera == camera)
				{
					return;
				}

				if (ActiveCamera != null)
				{
					ActiveCamera.ChangedEvent -= OnCameraChanged;
					ActiveCamera.Active = false;
				}

				// Active is set before the handler is attached, so the activation's own change
				// event is not forwarded. The single Changed call below covers the switch.
				camera.Active = true;
				ActiveCamera = camera;
				ActiveCamera.ChangedEvent += OnCameraChanged;

				Changed();
			}
		}
	}
}
