using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Data;

namespace FireRender.LANLETRA.RenderEngine.Cameras
{
	/// <summary>
	/// The camera of the caller's view: SetData takes the view, and Apply sets it on the native
	/// camera and makes this the scene's camera.
	/// </summary>
	public class RprViewCamera : RprCamera
	{
		private ViewData _data;

		public RprViewCamera(RprContext context)
			: base(context)
		{
		}

		public void SetData(ViewData data)
		{
			lock (_lock)
			{
				_data = data;
				Position = data.Position;
				Orientation = data.Orientation;
			}

			Changed();
		}

		public override void Apply()
		{
			lock (_lock)
			{
				Context.Scene.SetCamera(this);

				if (_data == null)
				{
					return;
				}

				var position = _data.Position;
				var direction = _data.Direction;
				var up = _data.UpDirection;

				Rpr.CameraSetMode(Ptr, _data.IsPerspective ? Rpr.CameraMode.PERSPECTIVE : Rpr.CameraMode.ORTHOGRAPHIC);
				Rpr.CameraLookAt(Ptr, position.X, position.Y, position.Z,
					position.X + direction.X, position.Y + direction.Y, position.Z + direction.Z,
					up.X, up.Y, up.Z);
				Rpr.CameraSetSensorSize(Ptr, _data.SensorSizeWidth, _data.SensorSizeHeight);
				Rpr.CameraSetOrthoWidth(Ptr, _data.OrthoWidth);
				Rpr.CameraSetFocusDistance(Ptr, _data.FocalDistance);
			}
		}
	}
}
