/*
 * Checks that exporting the scene of a fresh renderer's context writes a file whose only line is
 * the custom parameter SolidWorks=1.
 */
using System;
using System.IO;
using Xunit;

namespace FireRender.Tests.Engine
{
    /// <summary>
    /// RprContext.ExportScene writes its file through the native exporter.
    /// </summary>
    public class ExportTests
    {
        [Fact]
        public void ExportSceneWritesTheFileWithTheCustomParameter()
        {
            // A unique temp name keeps test runs apart, and the finally block deletes the file
            // even when the assertion fails.
            var file = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N") + ".frs");
            using (var harness = new RendererHarness())
            {
                try
                {
                    harness.Renderer.Context.ExportScene(file);
                    Assert.Equal(new[] { "SolidWorks=1" }, File.ReadAllLines(file));
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }
    }
}
