/*
 * Checks SceneSettingsData in three areas: copies, export and import of the shareable sections,
 * and asset path handling. Copy must return a deep copy that starts equal to the source but shares
 * no nested objects with it. Export and import go through a temporary file: post-process,
 * lighting, sky and environment are carried over, while quality, resolution and floor keep the
 * target's values. The path test first sets static model and CAD directories, and every resolve
 * and classify call after that depends on them.
 */
using System.IO;
using FireRender.Types.Data;
using Xunit;

namespace FireRender.Tests.Types
{
    /// <summary>
    /// Scene settings copies, shareable export and import, and asset paths.
    /// </summary>
    public class SceneSettingsTests
    {
        [Fact]
        public void CopyIsEqualAndIndependent()
        {
            var settings = new SceneSettingsData();
            // The decal gives the copy a nested list to duplicate, so a shallow copy would fail
            // the opacity check below.
            settings.Decals.Decals.Add(new DecalData("a.png", AssetLocation.ModelDirectory));
            settings.Lighting.EmissiveMultiplier = 3;

            SceneSettingsData copy = settings.Copy();
            Assert.True(copy.Equals(settings));

            // Changing the copy's decal and its nested pass limit must leave the original at
            // opacity 1 and the default pass limit.
            copy.Decals.Decals[0].Opacity = 0.5;
            copy.RenderCompletion.PassLimit.LimitCount = 5;
            Assert.False(copy.Equals(settings));
            Assert.Equal(1, settings.Decals.Decals[0].Opacity);
            Assert.Equal(PassLimitData.DefaultPassLimit, settings.RenderCompletion.PassLimit.LimitCount);
        }

        [Fact]
        public void ImportReplacesOnlyTheShareableSections()
        {
            var source = new SceneSettingsData();
            source.PostProcess.WhiteBalance.Enabled = true;
            source.PostProcess.ToneMapping.Type = ToneMappingType.Reinhard;
            source.Lighting.EnvironmentMultiplier = 2.5;
            source.Sky.Turbidity = 7;
            // Quality and resolution are set on the source only; the target must still equal fresh
            // defaults afterwards, which shows these sections are not exported.
            source.Quality.AASamples = 99;
            source.Resolution.Width = 1234;

            var target = new SceneSettingsData();
            // Set on the target alone, so import must keep the floor section untouched.
            target.Floor.Roughness = 0.25;
            // GetTempFileName creates an empty file, and the finally block deletes it even if
            // export or import throws.
            string path = Path.GetTempFileName();
            try
            {
                source.ExportShareableSettings(path);
                target.ImportShareableSettings(path);
            }
            finally
            {
                File.Delete(path);
            }

            Assert.True(target.PostProcess.Equals(source.PostProcess));
            Assert.True(target.Lighting.Equals(source.Lighting));
            Assert.True(target.Sky.Equals(source.Sky));
            Assert.True(target.Environment.Equals(source.Environment));
            Assert.True(target.Quality.Equals(new QualitySettingsData()));
            Assert.True(target.Resolution.Equals(new ResolutionSettingsData()));
            Assert.Equal(0.25, target.Floor.Roughness);
        }

        [Fact]
        public void AssetPathsResolveAgainstModelAndCadDirectories()
        {
            string model = Path.Combine(Path.GetTempPath(), "model");
            string cad = Path.Combine(Path.GetTempPath(), "cad");
            // These directories are static, so they are shared with any other code that resolves
            // asset paths.
            SceneSettingsData.SetModelDirectory(model);
            SceneSettingsData.SetSolidworksDirectory(cad);

            Assert.Equal(Path.Combine(model, "tex/a.png"), SceneSettingsData.GetFullAssetPath("tex/a.png", AssetLocation.ModelDirectory));
            Assert.Equal(Path.Combine(cad, "b.png"), SceneSettingsData.GetFullAssetPath("b.png", AssetLocation.SolidworksDirectory));
            // With an Unknown location the path comes back unchanged.
            Assert.Equal("/abs/c.png", SceneSettingsData.GetFullAssetPath("/abs/c.png", AssetLocation.Unknown));
            Assert.Equal(Path.Combine(model, "d.png"), SceneSettingsData.GetFullAssetPath("d.png", AssetLocation.Absolute));
            // An empty path stays empty instead of becoming the model directory.
            Assert.Equal("", SceneSettingsData.GetFullAssetPath("", AssetLocation.ModelDirectory));

            AssetData inModel = SceneSettingsData.GetAssetData(Path.Combine(model, "tex", "a.png"));
            AssetData inCad = SceneSettingsData.GetAssetData(Path.Combine(cad, "b.png"));
            AssetData outside = SceneSettingsData.GetAssetData("/elsewhere/c.png");
            // A relative path that is under neither directory is classed as model-relative and
            // kept as given.
            AssetData relative = SceneSettingsData.GetAssetData("d.png");
            Assert.Equal((AssetLocation.ModelDirectory, Path.Combine("tex", "a.png")), (inModel.Location, inModel.Path));
            Assert.Equal((AssetLocation.SolidworksDirectory, "b.png"), (inCad.Location, inCad.Path));
            Assert.Equal((AssetLocation.Absolute, "/elsewhere/c.png"), (outside.Location, outside.Path));
            Assert.Equal((AssetLocation.ModelDirectory, "d.png"), (relative.Location, relative.Path));
            // The path starts with the model folder's name but lies in a sibling folder ending in
            // "x", so a plain string-prefix match is not enough and it must be classed Absolute.
            Assert.Equal(AssetLocation.Absolute, SceneSettingsData.GetAssetData(model + "x/e.png").Location);

            string fromCad = "tex\\a.png";
            SceneSettingsData.FixSolidWorksRelativePath(ref fromCad);
            // The expected value joins the CAD directory, "Data" and the relative path with
            // literal backslashes on every platform.
            Assert.Equal(cad + "\\Data\\tex\\a.png", fromCad);
            // A rooted path is left unchanged.
            string rooted = "/abs/a.png";
            SceneSettingsData.FixSolidWorksRelativePath(ref rooted);
            Assert.Equal("/abs/a.png", rooted);
        }
    }
}
