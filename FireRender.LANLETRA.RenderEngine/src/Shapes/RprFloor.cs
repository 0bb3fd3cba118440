/*
 * Keeps the floor shadow and reflection planes in step with the environment, the camera and the
 * floor settings. Event handlers and the settings callback only record work under Lock and call
 * Changed(). That work is a pending mesh-creation delegate, a settings flag or a visibility flag.
 * Apply then performs it in a fixed order: rebuild the planes, push the settings, then apply
 * visibility. Hiding moves both planes far below the scene with a translation instead of detaching
 * them. Outside interactive mode the planes are hidden while the camera is below the floor
 * origin's height; in interactive mode they stay visible.
 */
using System;
using System.Collections.Generic;
using FireRender.LANLETRA.RenderEngine.Cameras;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.FrameBuffers;
using FireRender.LANLETRA.RenderEngine.Materials;
using FireRender.LANLETRA.RenderEngine.Settings;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Shapes
{
	public class RprFloor : RprSystem, IEventHandler<EnvironmentChanged>, IEventHandler<RprCameraChanged>
	{
		/// <summary>
		/// _shadow stays null when rendering on the CPU. Both planes are null until the first
		/// environment arrives, and every use checks for that.
		/// </summary>
		private RprFloorShadow _shadow;
		private RprFloorReflection _reflection;

		/// <summary>
		/// Every plane built by CreateMeshes that has a native handle; FreeMesh removes entries and
		/// Dispose releases what remains.
		/// </summary>
		private readonly List<RprShape> _shapes = new List<RprShape>();

		private FloorData _floorData;

		private RprOutputFrameBuffer _frameBuffer;

		private bool _interactive;
		/// <summary>
		/// _hide records whether the camera is below the floor. _isVisible is what the planes
		/// currently show, so SetFloorVisible can skip repeated transforms. _visibilityChanged asks
		/// Apply to bring the two into line.
		/// </summary>
		private bool _hide;
		private bool _isVisible;
		private bool _visibilityChanged;

		private bool _settingsChanged;

		/// <summary>
		/// Set by Handle(EnvironmentChanged) and run once by Apply, so native meshes are only built
		/// inside Apply; a second environment arriving before Apply replaces the first.
		/// </summary>
		private Action _createMeshesCallback;

		/// <summary>
		/// Hidden planes are moved down this many units along Y; see SetFloorVisible.
		/// </summary>
		private const float HideOffset = 1000000;

		public RprFloor(RprRenderer renderer, IEventAggregator events)
			: base(renderer, events)
		{
		}

		public override void Dispose()
		{
			// Unsubscribes from the floor settings event that Initialize subscribed to.
			Renderer.Systems.Settings.Floor.ChangedEvent -= OnFloorSettingsChanged;
			base.Dispose();

			_shapes.ForEach(s => s.Dispose());
		}

		public void SetInteractive(bool interactive)
		{
			_interactive = interactive;

			if (interactive)
				SetFloorVisible(true);
			else
			{
				if (_hide)
					SetFloorVisible(false);
			}

			// Visibility was just set directly, so any pending flag from the camera handler is
			// dropped.
			_visibilityChanged = false;
		}

		public void SetFrameBuffer(RprOutputFrameBuffer frameBuffer)
		{
			_frameBuffer = frameBuffer;
		}

		#region Base class overrides

		public override void Initialize()
		{
			base.Initialize();

			Renderer.Systems.Settings.Floor.ChangedEvent += OnFloorSettingsChanged;
		}

		protected override RefreshFlags Apply()
		{
			var refreshFlags = RefreshFlags.None;
			lock (Lock)
			{
				// Old planes are freed before new ones are built, so _shadow and _reflection only
				// ever point at the latest pair.
				if (_createMeshesCallback != null)
				{
					FreeMeshes();
					_createMeshesCallback();
					_createMeshesCallback = null;
					// New planes start untransformed, so visible; outside interactive mode they
					// then follow the hide flag.
					_isVisible = true;
					_visibilityChanged = !_interactive;
					refreshFlags = RefreshFlags.RestartRender;
				}

				if (_settingsChanged)
				{
					var floorSettings = Renderer.Systems.Settings.Floor;

					// The output frame buffer receives the intensity unscaled; RprFloorShadow
					// halves it for its own material.
					_frameBuffer?.SetShadowIntensity(floorSettings.ShadowIntensity);
					_shadow?.Update(floorSettings);
					_reflection?.Update(floorSettings);

					_settingsChanged = false;
					refreshFlags = RefreshFlags.RestartRender;
				}

				if (_visibilityChanged)
				{
					SetFloorVisible(!_hide);
					_visibilityChanged = false;
				}
			}
			// None when nothing was pending, otherwise RestartRender; a visibility change on its
			// own does not request a restart.
			return refreshFlags;
		}

		private void OnFloorSettingsChanged(RprSystem system)
		{
			_settingsChanged = true;
			Changed();
		}

		#endregion

		#region Event handlers

		public void Handle(EnvironmentChanged message)
		{
			lock (Lock)
			{
				_floorData = message.FloorData;
				_createMeshesCallback = () =>
				{
					CreateMeshes(message.EnvironmentMeshes, message.FloorData);
				};
				Changed();
			}
		}

		public void Handle(RprCameraChanged message)
		{
			if (_floorData == null)
				return;

			lock (Lock)
			{
				var hideChanged = false;
				// Example: with the floor origin at Y = 0, a camera at Y = -0.5 sets _hide; a
				// camera back at Y = 0 clears it, since only strictly lower counts as under.
				if (message.Camera.Position.Y < _floorData.NormalOrigin.Y)
				{
					// camera under the floor
					if (!_hide)
					{
						_hide = true;
						hideChanged = true;
					}
				}
				else
				{
					// camera is over the floor
					if (_hide)
					{
						_hide = false;
						hideChanged = true;
					}
				}

				// In interactive mode only _hide is updated; SetInteractive(false) later reads it
				// to hide the floor.
				if (hideChanged && !_interactive)
				{
					_visibilityChanged = true;
					Changed();
				}
			}
		}

		#endregion

		#region Private methods

		private void SetFloorVisible(bool visible)
		{
			if (_isVisible == visible)
				return;

			// Identity restores the planes' original placement, and the translation drops them by
			// HideOffset. The matrix replaces each plane's transform rather than being combined
			// with it.
			SetFloorTransform(visible ? Matrix.Identity : Matrix.Translation(0, -HideOffset, 0));
			_isVisible = visible;
		}

		private void SetFloorTransform(Matrix transform)
		{
			if (_shadow != null)
				_shadow.SetTransform(transform);
			if (_reflection != null)
				_reflection.SetTransform(transform);
		}

		private void CreateMeshes(IList<MeshData> meshData, FloorData floorData)
		{
			var materialSystem = Renderer.Systems.Materials.MaterialSystem;

			foreach (var data in meshData)
			{
				RprShape shape = null;

				if (data.IsFloorShadow)
					shape = CreateShadowPlane(materialSystem, data, floorData);
				else if (data.IsFloorReflection)
					shape = CreateReflectionPlane(materialSystem, data, floorData);

				// Planes that were not created, or that have no native mesh, are not tracked.
				if (shape == null || shape.Ptr == IntPtr.Zero)
					continue;

				_shapes.Add(shape);
			}
		}

		private RprShape CreateShadowPlane(RprMaterialSystem materialSystem, MeshData data, FloorData floorData)
		{
			// On the CPU no shadow plane is made and _shadow becomes null.
			if (Context.IsUsingCpu)
				return null;

			var images = Renderer.Systems.Images;
			return _shadow = new RprFloorShadow(Context, images, materialSystem, data, floorData, Renderer.Systems.Settings);
		}

		private RprShape CreateReflectionPlane(RprMaterialSystem materialSystem, MeshData data, FloorData floorData)
		{
			var images = Renderer.Systems.Images;
			return _reflection =
				floorData != null ? new RprFloorReflection(Context, images, materialSystem, data, floorData, Renderer.Systems.Settings) : null;
		}

		private void FreeMeshes()
		{
			FreeMesh(_reflection);
			_reflection = null;

			FreeMesh(_shadow);
			_shadow = null;
		}

		private void FreeMesh(RprShape shape)
		{
			if (shape == null)
				return;

			// A plane without a native handle was never added to _shapes, so there is nothing to
			// detach.
			if (shape.Ptr == IntPtr.Zero)
				return;

			_shapes.Remove(shape);
			Context.Scene.DetachShape(shape);
			shape.Dispose();
		}

		#endregion
	}
}
