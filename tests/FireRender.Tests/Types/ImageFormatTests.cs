/*
 * Checks ImageFormatsInfo and AutoSaveData. Formats are found by file extension regardless of
 * case, preferring the HDR variant. Unknown or missing extensions fall back to the default
 * instance. Indices are found by value and bad ones throw. Autosave paths are validated, and
 * relative ones resolve against the model directory. The path test uses a unique temporary
 * directory, deleted with its contents in finally.
 */
using System;
using System.IO;
using FireRender.Types.Data;
using Xunit;

namespace FireRender.Tests.Types
{
    /// <summary>
    /// Save formats chosen from file names, and autosave paths checked before use.
    /// </summary>
    public class ImageFormatTests
    {
        private readonly ImageFormatsInfo _formats = new ImageFormatsInfo();

        [Fact]
        public void FormatComesFromTheExtensionPreferringHdr()
        {
            // The upper-case ".PNG" still matches, and the 64bpp PNG is chosen over any other PNG
            // entry.
            Assert.Equal("64bpp PNG Image", _formats.GetFormatForFilePath("out/Scene.PNG").LongName);
            Assert.Equal("64bpp TIFF Image", _formats.GetFormatForFilePath("scene.tiff").LongName);
            Assert.Equal(ImageFileWriter.BMP, _formats.GetFormatForFilePath("scene.bmp").FileWriter);
            // An unknown extension, no extension and a null path all return the same DefaultFormat
            // instance.
            Assert.Same(_formats.DefaultFormat, _formats.GetFormatForFilePath("scene.jpeg"));
            Assert.Same(_formats.DefaultFormat, _formats.GetFormatForFilePath("scene"));
            Assert.Same(_formats.DefaultFormat, _formats.GetFormatForFilePath(null));
        }

        [Fact]
        public void FormatIndexIsFoundByValueAndUnknownsThrow()
        {
            // A copy of entry 2 is found at index 2, so the lookup compares values rather than
            // references.
            Assert.Equal(2, _formats.GetFormatIndex(new ImageFormatInfo(_formats.Formats[2])));
            Assert.Equal(0, _formats.GetFormatIndex(new AutoSaveData().ImageFormatInfo));
            // A PNG entry under this name with the HDR flag is not in the list, so the lookup
            // throws.
            Assert.Throws<ArgumentException>(() => _formats.GetFormatIndex(new ImageFormatInfo("PNG Image", "png", ImageFileFlags.HDR, ImageFileWriter.PNG)));
            // Count is one past the last valid index.
            Assert.Throws<ArgumentException>(() => _formats.GetFormatForIndex(_formats.Formats.Count));
        }

        [Fact]
        public void AutoSavePathsAreValidatedAndTested()
        {
            AutoSaveData.ValidatePath("renders/autosave.png");
            Assert.Throws<FormatException>(() => AutoSaveData.ValidatePath(""));
            // A path ending in a separator has no file name and is rejected like an empty one.
            Assert.Throws<FormatException>(() => AutoSaveData.ValidatePath("renders/"));

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                var autoSave = new AutoSaveData { AutoSavePath = Path.Combine(dir, "autosave.png") };
                Assert.True(autoSave.TestPath());
                // The model directory is static, so it stays set after this test.
                SceneSettingsData.SetModelDirectory(dir);
                autoSave.AutoSavePath = "autosave.png";
                Assert.True(autoSave.TestPath());
                // The relative "autosave.png" resolves against the model directory.
                Assert.Equal(Path.Combine(dir, "autosave.png"), autoSave.GetFullPath());
                autoSave.AutoSavePath = Path.Combine(dir, "missing", "autosave.png");
                // A path into a missing subdirectory fails the test instead of throwing.
                Assert.False(autoSave.TestPath());
                // TestPath leaves no file behind in the directory.
                Assert.Empty(Directory.GetFiles(dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
