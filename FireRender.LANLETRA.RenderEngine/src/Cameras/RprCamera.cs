/*
 * An abstract render camera that creates its native camera handle in the given context when
 * constructed. It raises ChangedEvent when it is switched on and whenever its moving state flips.
 * RprCameraChanged wraps a camera so it can be published as a message.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Cameras
{
	public class RprCameraChanged
	{
		public RprCamera Camera { get; }

		public RprCameraChanged(RprCamera camera)
		{
			Camera = camera;
		}
	}

	public abstract class RprCamera : RprObject
	{
		public delegate void CameraEventHandler(RprCamera camera);
		public event CameraEventHandler ChangedEvent;

		public bool Active
		{
			get {
				return _active;
			}
			set {
				if (_active == value) {
					return;
				}

				_active = value;

				// Switching a camera off raises no event. Only switching it on reports a change.
				if (_active)
				{
					Changed();
				}
			}
		}

		public bool Moving
		{
			get {
				return _moving;
			}
			set {
				if (_moving == value) {
					return;
				}

				_moving = value;
				// A moving camera makes its owner request interactive-quality rendering, so both
				// starting and stopping movement must be reported.
				Changed();
			}
		}

		public Matrix Orientation { get; protected set; }
		public Vector3 Position { get; protected set;  }

		protected RprContext Context { get; private set; }

		protected object _lock = new object();
		private bool _active = false;
		private bool _moving = false;

		public RprCamera(RprContext context)
		{
			Context = context;
			Rpr.ContextCreateCamera(context.Ptr, out _ptr);
		}

		protected void Changed()
		{
			ChangedEvent?.Invoke(this);
		}

		public abstract void Apply();
	}
}
