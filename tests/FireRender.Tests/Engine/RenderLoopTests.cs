using System.Linq;
using FireRender.Types.Events;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// Job 1: the render loop driven by start, stop, pause and completion criteria.
    /// </summary>
    public class RenderLoopTests
    {
        [Fact]
        public void PassLimitGivesIterationsThenRenderComplete()
        {
            using (var harness = new RendererHarness())
            {
                harness.RenderPasses(5);

                var iterations = harness.Received<IterationComplete>();
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, iterations.Select(i => i.Iteration));
                Assert.Equal(1f, iterations.Last().Progress, 3);
                Assert.Single(harness.Received<RenderComplete>());
                Assert.Empty(harness.Received<RenderError>());
                Assert.True(harness.Renderer.IsComplete);
            }
        }
    }
}
