using FireRender.LANLETRA.RenderEngine.Cameras;
using FireRender.LANLETRA.RenderEngine.FrameBuffers;
using FireRender.LANLETRA.RenderEngine.Images;
using FireRender.LANLETRA.RenderEngine.Materials;
using FireRender.LANLETRA.RenderEngine.Settings;
using FireRender.LANLETRA.RenderEngine.Shapes;
using FireRender.LANLETRA.RenderEngine.PostEffects;
using FireRender.LANLETRA.RenderEngine.Lights;
using FireRender.Types.Events;
using System.Linq;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	/// <summary>
	/// RenderSystems contains the core data structures used to encapsulate
	/// the RadeonProRender toolset, pulling them from RprRenderer into separate type.
	/// </summary>
	public class RprRendererSystems : RprSystem
	{
		/// <summary>
		/// Property for the Settings interface which handles updates to RenderParameters and RenderQuality
		/// </summary>
		public RprSettings Settings
		{
			get;
		}

		/// <summary>
		/// Property for the Images interface which handles updates to the types of images used to render RadeonProRender scenes
		/// </summary>
		public RprImages Images
		{
			get;
		}

		/// <summary>
		/// Property for the Lights interface which presents an interface to create and manipulate the lights used in RadeonProRender
		/// </summary>
		public RprLights Lights
		{
			get;
		}

		/// <summary>
		/// Property for the Cameras interface which creates and manipulates the Camera used in RadeonProRender.
		/// </summary>
		public RprCameras Cameras
		{
			get;
		}

		/// <summary>
		/// Property for the Materials interface which lets a controller add/edit/remove material descriptions used in RadeonProRender
		/// </summary>
		public RprMaterials Materials
		{
			get;
		}

		/// <summary>
		/// Property to access the PostEffects interface which allows the user to effect the completed rendered image using an effect that's run after rendering by the RadeonProRR library
		/// </summary>
		public RprPostEffects PostEffects
		{
			get;
		}

		/// <summary>
		/// Property for the FrameBuffers interface which handles updates to the types of images used to render RadeonProRender scenes
		/// </summary>
		public RprFrameBuffers FrameBuffers
		{
			get;
		}

		public RprModel Model
		{
			get;
		}

		public RprFloor Floor
		{
			get;
		}

		public RprBackground Background
		{
			get;
		}

		/// <summary>
		/// Every subsystem gets the same renderer and event aggregator and is registered as a child
		/// of this system.
		/// </summary>
		public RprRendererSystems(RprRenderer renderer, IEventAggregator events)
            : base(renderer, events)
		{
			// Each property is assigned inside AddChild so that it is set before the child is
			// added.
			AddChild(Settings = new RprSettings(renderer, events));
			AddChild(Images = new RprImages(renderer, events));
			AddChild(Lights = new RprLights(renderer, events));
			AddChild(Cameras = new RprCameras(renderer, events));
			AddChild(Materials = new RprMaterials(renderer, events));
			AddChild(PostEffects = new RprPostEffects(renderer, events));
			AddChild(FrameBuffers = new RprFrameBuffers(renderer, events));
            
            // Model, Floor and Background are added after the core systems, keeping the order of
            // children fixed.
            AddChild(Model = new RprModel(renderer, events));
            AddChild(Floor = new RprFloor(renderer, events));
			AddChild(Background = new RprBackground(renderer, events));
		}
	}
}
