/*
 * Defines the settings objects that scene settings are built from: render quality, render
 * completion with its pass, time and auto-save parts, texture compression and output resolution.
 * Each class has a default constructor and a copy constructor, and its Copy and Equals build on
 * those, comparing member by member. RenderCompletionData copies its nested pass, time and
 * auto-save objects through their own copy constructors. AutoSaveData also checks a proposed save
 * path and resolves a relative save path against the static SceneSettingsData.ModelDirectory, so
 * that directory must be set before GetFullPath or TestPath can point under the model.
 */
using FireRender.Types.Utils;

namespace FireRender.Types.Data
{
    public class QualitySettingsData : System.IEquatable<QualitySettingsData>
    {
        /// <summary>
        /// Entries line up with RenderQuality by its numeric value: position 0 gives 1 AA sample
        /// and 8 bounces, and position 2 gives 16 samples and 25 bounces.
        /// </summary>
        public static readonly uint[] DefaultAASamples = new uint[] { 1, 8, 16 };
        public static readonly uint[] DefaultMaxRayBounces = new uint[] { 8, 15, 25 };

        public MeshQuality MeshQuality { get; set; }
        public RenderQuality RenderQuality { get; set; }
        public uint AASamples { get; set; }
        public uint MaxRayBounces { get; set; }

        public QualitySettingsData()
        {
            MeshQuality = MeshQuality.Scene;
            RenderQuality = RenderQuality.Low;
            // The sample and bounce counts are read from the tables at the numeric position of
            // Low, so a default object always matches the Low preset's entries.
            AASamples = DefaultAASamples[(int)RenderQuality];
            MaxRayBounces = DefaultMaxRayBounces[(int)RenderQuality];
        }

        public QualitySettingsData(QualitySettingsData other)
        {
            MeshQuality = other.MeshQuality;
            RenderQuality = other.RenderQuality;
            AASamples = other.AASamples;
            MaxRayBounces = other.MaxRayBounces;
        }

        /// <summary>
        /// Equal only when all four values match; a null other gives false.
        /// </summary>
        public bool Equals(QualitySettingsData other)
        {
            return other != null
                && MeshQuality.Equals(other.MeshQuality)
                && RenderQuality.Equals(other.RenderQuality)
                && AASamples.Equals(other.AASamples)
                && MaxRayBounces.Equals(other.MaxRayBounces);
        }

        public QualitySettingsData Copy()
        {
            return new QualitySettingsData(this);
        }
    }

    public enum CompletionType
    {
        Unlimited,
        PassLimit,
        TimeLimit,
        None
    }

    /// <summary>
    /// Holds a completion behaviour together with pass-limit, time-limit and auto-save settings;
    /// both constructors create all three nested objects, so Equals can call into them without null
    /// checks.
    /// </summary>
    public class RenderCompletionData : System.IEquatable<RenderCompletionData>
    {
        public CompletionType Behavior;

        public PassLimitData PassLimit;

        public TimeLimitData TimeLimit { get; private set; }

        public AutoSaveData AutoSave { get; private set; }

        public RenderCompletionData()
        {
            Behavior = CompletionType.Unlimited;

            PassLimit = new PassLimitData();
            TimeLimit = new TimeLimitData();
            AutoSave = new AutoSaveData();
        }

        /// <summary>
        /// Each nested object is rebuilt through its own copy constructor, so setting a member on
        /// the copy's pass limit, time limit or auto-save does not change the objects held by
        /// other.
        /// </summary>
        public RenderCompletionData(RenderCompletionData other)
        {
            Behavior = other.Behavior;

            PassLimit = new PassLimitData(other.PassLimit);
            TimeLimit = new TimeLimitData(other.TimeLimit);
            AutoSave = new AutoSaveData(other.AutoSave);
        }

        /// <summary>
        /// Nested parts are compared through their own Equals, so equality holds by value down
        /// through every level.
        /// </summary>
        public bool Equals(RenderCompletionData other)
        {
            return other != null
                && Behavior.Equals(other.Behavior)
                && PassLimit.Equals(other.PassLimit)
                && TimeLimit.Equals(other.TimeLimit)
                && AutoSave.Equals(other.AutoSave);
        }

        public RenderCompletionData Copy()
        {
            return new RenderCompletionData(this);
        }
    }

    public class PassLimitData : System.IEquatable<PassLimitData>
    {
        /// <summary>
        /// Bounds and default for LimitCount; the constructors store whatever value they are given
        /// without clamping it to this range.
        /// </summary>
        public const uint MinimumPassLimit = 1;
        public const uint MaximumPassLimit = 1000000;
        public const uint DefaultPassLimit = 100;

        public uint LimitCount;

        public PassLimitData()
        {
            LimitCount = DefaultPassLimit;
        }

        public PassLimitData(uint limitCount)
        {
            LimitCount = limitCount;
        }

        public PassLimitData(PassLimitData other)
            : this(other.LimitCount)
        {
        }

        public bool Equals(PassLimitData other)
        {
            return other != null && LimitCount == other.LimitCount;
        }
    }

    public class TimeLimitData : System.IEquatable<TimeLimitData>
    {
        public const uint MinimumTimeLimitSeconds = 1;
        /// <summary>
        /// 3600 * 24 is 86400 seconds, one day; the default of 600 seconds is ten minutes.
        /// </summary>
        public const uint MaximumTimeLimitSeconds = (3600 * 24);
        public const uint DefaultTimeLimitSeconds = 600;

        /// <summary>
        /// The maximum time which may elapse until the render completes.
        /// </summary>
        public System.TimeSpan TimeSpan { get; set; }

        public TimeLimitData()
        {
            TimeSpan = System.TimeSpan.FromSeconds(DefaultTimeLimitSeconds);
        }

        public TimeLimitData(System.TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }

        public TimeLimitData(TimeLimitData other)
            : this(other.TimeSpan)
        {
        }

        public bool Equals(TimeLimitData other)
        {
            // TimeSpan equality compares ticks, so limits built from 600 seconds and from 10
            // minutes are equal.
            return other != null && TimeSpan == other.TimeSpan;
        }
    }

    public class AutoSaveData : System.IEquatable<AutoSaveData>
    {
        public const uint MinimumTime = 1;
        public const uint MaximumTime = 3600;
        public const uint DefaultTime = 10;

        public bool Enabled { get; set; }

        public uint MinuteCycle { get; set; }

        public string AutoSavePath { get; set; }

        public ImageFormatInfo ImageFormatInfo { get; set; }

        /// <summary>
        /// A fresh ImageFormatsInfo supplies the default format, and the default file name is
        /// autosave plus that format's extension, so an extension of png gives autosave.png.
        /// </summary>
        public AutoSaveData()
        {
            var supportedImageFormats = new ImageFormatsInfo();
            Enabled = false;
            MinuteCycle = DefaultTime;
            AutoSavePath = string.Format("autosave.{0}", supportedImageFormats.DefaultFormat.Extension);
            ImageFormatInfo = supportedImageFormats.DefaultFormat;
        }

        public AutoSaveData(bool enabled, uint minuteCycle, string autoSavePath, ImageFormatInfo format)
        {
            Enabled = enabled;
            MinuteCycle = minuteCycle;
            AutoSavePath = autoSavePath;
            ImageFormatInfo = format;
        }

        public AutoSaveData(AutoSaveData other)
            : this(other.Enabled, other.MinuteCycle, other.AutoSavePath, other.ImageFormatInfo)
        {
        }

        /// <summary>
        /// Equal only when the flag, cycle, path and format all match; a null other gives false.
        /// </summary>
        public bool Equals(AutoSaveData other)
        {
            return other != null
                && Enabled.Equals(other.Enabled)
                && MinuteCycle.Equals(other.MinuteCycle)
                && AutoSavePath.Equals(other.AutoSavePath)
                && ImageFormatInfo.Equals(other.ImageFormatInfo);
        }

        /// <summary>
        /// Test whether the supplied string is a valid file path.
        /// </summary>
        /// <param name="newPath">the path to be validated</param>
        /// <exception cref="System.FormatException">newPath is not a valid path</exception>
        public static void ValidatePath(string newPath)
        {
            // Null and empty input are rejected before any file-system call is made.
            if (newPath == null || newPath == string.Empty)
                throw new System.FormatException("No file or path specified.");

            // Try to retrieve information on the file
            try
            {
                // The FileInfo is built only for its constructor's argument checks and is then
                // discarded; each exception type it can raise is turned into a FormatException
                // with a readable message.
                new System.IO.FileInfo(newPath);
            }
            catch (System.ArgumentException)
            {
                throw new System.FormatException(string.Format("Path '{0}' contains one or more invalid characters.", newPath));
            }
            catch (System.IO.PathTooLongException)
            {
                throw new System.FormatException(string.Format("Path '{0}' is too long.", newPath));
            }
            catch (System.NotSupportedException)
            {
                throw new System.FormatException(string.Format("Path '{0}' is not supported.", newPath));
            }

            // Try to parse just the file name
            try
            {
                // A path that ends in a directory separator, such as C:\temp\, has an empty file
                // name and is rejected here.
                string fileName = System.IO.Path.GetFileName(newPath);
                if (fileName == null || fileName == string.Empty)
                    throw new System.FormatException(string.Format("Path '{0}' contains no file name.", newPath));
            }
            catch (System.ArgumentException)
            {
                throw new System.FormatException(string.Format("Path '{0}' contains one or more invalid characters.", newPath));
            }
            catch (System.FormatException e)
            {
                // The no-file-name error from the check above is passed on.
                throw e; // Rethrow the previous format exception
            }
        }

        /// <summary>
        /// A rooted AutoSavePath is returned unchanged; otherwise it is joined onto the model
        /// directory, so autosave.png with a model directory of C:\Models gives
        /// C:\Models\autosave.png.
        /// </summary>
        public string GetFullPath()
        {
            string fullPath = AutoSavePath;

            if (!System.IO.Path.IsPathRooted(AutoSavePath))
                fullPath = System.IO.Path.Combine(SceneSettingsData.ModelDirectory, AutoSavePath);

            return fullPath;
        }

        /// <summary>
        /// Checks that the save location is writable by creating and then deleting a probe file
        /// beside the target; any exception along the way, such as a missing directory or denied
        /// access, gives false.
        /// </summary>
        public bool TestPath()
        {
            try
            {
                string dirname = System.IO.Path.GetDirectoryName(AutoSavePath);
                string basefilename = System.IO.Path.GetFileName(AutoSavePath);
                // A new GUID prefix keeps the probe from clashing with the real output or an
                // earlier probe, so out.png becomes a name like <guid>out.png.tmp in the same
                // directory.
                string tempFilename = System.IO.Path.Combine(dirname, System.Guid.NewGuid().ToString() + basefilename + ".tmp");

                // A relative probe path is resolved against the model directory, the same way
                // GetFullPath resolves the real file.
                if (!System.IO.Path.IsPathRooted(tempFilename))
                    tempFilename = System.IO.Path.Combine(SceneSettingsData.ModelDirectory, tempFilename);

                using (System.IO.File.Create(tempFilename))
                {
                }

                System.IO.File.Delete(tempFilename);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class RenderSettingsData : System.IEquatable<RenderSettingsData>
    {
        public bool TextureCompressionEnabled { get; set; }

        public RenderSettingsData()
        {
            TextureCompressionEnabled = false;
        }

        public RenderSettingsData(RenderSettingsData other)
        {
            TextureCompressionEnabled = other.TextureCompressionEnabled;
        }

        public bool Equals(RenderSettingsData other)
        {
            if (other != null)
            {
                return TextureCompressionEnabled.Equals(other.TextureCompressionEnabled);
            }

            return false;
        }

        public RenderSettingsData Copy()
        {
            return new RenderSettingsData(this);
        }
    }

    public class ResolutionSettingsData : System.IEquatable<ResolutionSettingsData>
    {
        public uint Width { get; set; }
        public uint Height { get; set; }

        public bool AspectRatioLock { get; set; }

        public ResolutionSettingsData()
        {
            Width = 800;
            Height = 600;
            AspectRatioLock = true;
        }

        public ResolutionSettingsData(ResolutionSettingsData other)
        {
            Width = other.Width;
            Height = other.Height;
            AspectRatioLock = other.AspectRatioLock;
        }

        public bool Equals(ResolutionSettingsData other)
        {
            if (other != null)
            {
                return Width.Equals(other.Width)
                    && Height.Equals(other.Height)
                    && AspectRatioLock.Equals(other.AspectRatioLock);
            }

            return false;
        }

        public ResolutionSettingsData Copy()
        {
            return new ResolutionSettingsData(this);
        }
    }
}
