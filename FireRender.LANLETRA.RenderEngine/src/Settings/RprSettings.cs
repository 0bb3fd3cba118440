/*
 * Groups the resolution, quality and floor settings systems, each built on the same renderer and
 * event aggregator and registered as a child.
 */
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.Types.Events;

namespace FireRender.LANLETRA.RenderEngine.Settings
{
    public class RprSettings : RprSystem
    {
        public RprResolutionSettings Resolution { get; private set; }

        public RprQualitySettings Quality { get; private set; }

        public RprFloorSettings Floor { get; private set; }

        public RprSettings(RprRenderer renderer, IEventAggregator events) : base(renderer, events)
        {
            Resolution = new RprResolutionSettings(renderer, events);
            Quality = new RprQualitySettings(renderer, events);
            Floor = new RprFloorSettings(renderer, events);

            // The children are added after all three are built, in the order resolution, quality
            // and floor.
            AddChild(Resolution);
            AddChild(Quality);
            AddChild(Floor);
        }
    }
}
