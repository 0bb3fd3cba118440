using FireRender.Types;
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;

namespace FireRender.LANLETRA.RenderEngine.Core
{
    /// <summary>
    /// Represents CPU, GPU and HybridPro
    /// </summary>
    public struct RprRenderDevice
    {
        /// <summary>
        /// A readonly struct field; the only way to set it is through the constructors.
        /// </summary>
        private readonly string name;
        private readonly uint flag;
        private readonly RenderType renderType;
        /// <summary>
        /// Marks whether the device is white-listed for Hybrid or has HIP support, as the public
        /// property states.
        /// </summary>
        private readonly bool isWhiteListed;

        /// <summary>
        /// The name of the render device.
        /// </summary>
        public string Name => name;

        /// <summary>
        /// Enumeration of <see cref="CreationFlags"/> that is used to create the context.
        /// </summary>
        public uint Flag => flag;

        /// <summary>
        /// The device render type.
        /// </summary>
        public RenderType RenderType => renderType;

        /// <summary>
        /// Whether or not the Render Device is White Listed for Hybrid or has HIP Support.
        /// </summary>
        public bool IsWhiteListed => isWhiteListed;

        /// <summary>
        /// Initializes a new Instance of the <see cref="RprRenderDevice"/> struct
        /// </summary>
        /// <param name="renderType">The render type</param>
        /// <param name="name">The render device Name</param>
        /// <param name="flag">The <see cref="CreationFlags"/> used when creating the RPR context for this device</param>
        /// <param name="isWhiteListed">Whether or not the Render Device is White Listed for Hybrid or has HIP Support.</param>
        public RprRenderDevice(RenderType renderType, string name, CreationFlags flag, bool isWhiteListed) : this(renderType, name, (uint)flag, isWhiteListed)
        {
        }

        /// <summary>
        /// Initializes a new Instance of the <see cref="RprRenderDevice"/> struct
        /// </summary>
        /// <param name="renderType">The render type</param>
        /// <param name="name">The render device Name</param>
        /// <param name="flag">The <see cref="CreationFlags"/> used when creating the RPR context for this device</param>
        /// <param name="isWhiteListed">Whether or not the Render Device is White Listed for Hybrid or has HIP Support.</param>
        public RprRenderDevice(RenderType renderType, string name, uint flag, bool isWhiteListed)
        {
            // The flag is kept as a raw uint, so values outside the CreationFlags enum are
            // accepted.
            this.name = name;
            this.flag = flag;
            this.renderType = renderType;
            this.isWhiteListed = isWhiteListed;
        }
    }
}
