using System;
using System.Collections.Generic;
using System.Linq;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types;
using FireRender.Types.Data;
using FireRender.Types.Events;
using FireRender.Types.Maths;

namespace FireRender.LANLETRA.RenderEngine.Lights
{
    /// <summary>
    /// RPR lights system
    /// </summary>
    public class RprLights : RprSystem, 
        IEventHandler<LightsChanged>
    {
        /// <summary>
        /// List of RPR lights
        /// </summary>
        private List<RprLight> _lights = new List<RprLight>();

        /// <summary>
        /// List of light data 
        /// </summary>
        private List<LightData> _data;

        /// <summary>
        /// Inverse view matrix
        /// </summary>
        private Matrix _inverseView;

        /// <summary>
        /// Current scene floor 
        /// </summary>
        private FloorData _floor;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="renderer"></param>
        /// <param name="events"></param>
        public RprLights(RprRenderer renderer, IEventAggregator events)
            : base(renderer, events)
        {
            // Identity is used until a camera orientation is available.
            _inverseView = Matrix.Identity;
            _floor = new FloorData();
        }

        /// <summary>
        /// Dispose and release resources
        /// </summary>
        public override void Dispose()
        {
            Renderer.Systems.Cameras.ChangedEvent -= OnCamerasChanged;
            // Lights are disposed, which detaches them from the scene, but the list is not
            // cleared.
            foreach (var rprLight in _lights)
            {
                rprLight.Dispose();
            }
        }

        /// <summary>
        /// Set new lights data
        /// </summary>
        /// <param name="data">List of light data</param>
        public void SetData(List<LightData> data)
        {
            lock (Lock)
            {
                // The list is stored by reference; later changes by the caller are seen on the
                // next Apply.
                _data = data;
                Changed();
            }
        }

        /// <summary>
        /// Initialize system
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            // Camera changes are needed to move lights that follow the view.
            Renderer.Systems.Cameras.ChangedEvent += OnCamerasChanged;
            UpdateInverseView();
        }

        /// <summary>
        /// Apply lights data
        /// </summary>
        /// <returns>Restart flag</returns>
        protected override RefreshFlags Apply()
        {
            lock (Lock)
            {
                // Every Apply recreates all lights rather than updating them, so it always
                // restarts the render.
                RemoveLights();
                // Apply expects SetData to have run first: a null _data throws here.
                AddNewLights();
            }

            return RefreshFlags.RestartRender;
        }

        void IEventHandler<LightsChanged>.Handle(LightsChanged message)
        {
            // ToList takes a copy so the message's sequence is read only once.
            SetData(message.LightData.ToList());
        }

        /// <summary>
        /// Action when camera was changed
        /// </summary>
        /// <param name="cameras">cameras system</param>
        private void OnCamerasChanged(RprSystem cameras)
        {
            // The matrix is updated even while moving, so the next rebuild uses the latest view.
            UpdateInverseView();

            // Update if camera is still after interactive moving
            if (Renderer.Systems.Cameras.ActiveCamera.Moving)
            {
                return;
            }

            if (_data == null)
            {
                return;
            }

            foreach (var data in _data)
            {
                // Only a light that follows the view needs a rebuild; one such light is enough.
                if (data.IsViewIndependent)
                {
                    Changed();
                    return;
                }
            }
        }

        /// <summary>
        /// Update version of inverse view matrix
        /// </summary>
        private void UpdateInverseView()
        {
            var viewCamera = Renderer.Systems.Cameras.ViewCamera;
            // An inactive camera updates the matrix only if none has been set yet.
            if (viewCamera != null &&
               (viewCamera.Active || _inverseView == null) &&
                viewCamera.Orientation != null)
            {
                _inverseView = viewCamera.Orientation.Inverse();
            }
        }

        /// <summary>
        /// Remove all RPR lights
        /// </summary>
        private void RemoveLights()
        {
            foreach (var light in _lights)
            {
                light.Dispose();
            }

            _lights.Clear();
        }

        /// <summary>
        /// Add all new lights and make them visible
        /// </summary>
        private void AddNewLights()
        {
            foreach (var data in _data)
            {
                AddLight(data);
            }
        }

        /// <summary>
        /// Add light and make it visible
        /// </summary>
        /// <param name="data">light data</param>
        private void AddLight(LightData data)
        {
            RprLight light = null;

            switch (data.Type)
            {
                case LightTypes.Environment:
                    // Environment-type lights are rendered as directional lights.
                    light = new RprDirectionalLight(Context);
                    break;

                case LightTypes.Point:
                    light = new RprPointLight(Context);
                    break;

                case LightTypes.Spot:
                    light = new RprSpotLight(Context);
                    break;
            }

            // Unhandled light types are skipped silently.
            if (light != null)
            {
                light.FromData(data, _inverseView);
                // Attach and track only after setup, so scene and list stay in step.
                Context.Scene.AttachLight(light);
                _lights.Add(light);
            }
        }
    }
}
