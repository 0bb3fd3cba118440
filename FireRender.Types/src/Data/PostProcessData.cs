/*
 * Groups post-processing settings into white balance, display gamma, tone mapping and output
 * levels, each in its own class with public value fields. The default constructor fills in fixed
 * starting values. Every copy constructor builds new nested objects through the next level's copy
 * constructor, so a copy can be edited without touching its source. Equality cascades the same
 * way: each level compares its own fields with exact == and delegates nested parts to their
 * Equals. The section properties have private setters, so sections are only replaced in
 * constructors, but their fields stay writable.
 */
using System;

namespace FireRender.Types.Data
{
    public class PostProcessData : IEquatable<PostProcessData>
    {
        public WhiteBalanceData WhiteBalance { get; private set; }
        public GammaCorrectionData GammaCorrection { get; private set; }
        public ToneMappingData ToneMapping { get; private set; }
        public OutputLevelsData OutputLevels { get; private set; }

        public PostProcessData()
        {
            // White balance starts disabled, with the default color space and a 6500.0
            // temperature.
            WhiteBalance = new WhiteBalanceData(false, ColorSpace.Default, 6500.0);
            GammaCorrection = new GammaCorrectionData(1.0);
            ToneMapping = new ToneMappingData();
            OutputLevels = new OutputLevelsData();
        }

        /// <summary>
        /// A null argument, at this or any nested level, throws NullReferenceException when its
        /// members are read.
        /// </summary>
        public PostProcessData(PostProcessData other)
        {
            WhiteBalance = new WhiteBalanceData(other.WhiteBalance);
            GammaCorrection = new GammaCorrectionData(other.GammaCorrection);
            ToneMapping = new ToneMappingData(other.ToneMapping);
            OutputLevels = new OutputLevelsData(other.OutputLevels);
        }

        public bool Equals(PostProcessData other)
        {
            // Both constructors set every nested property, so calling Equals on them cannot hit
            // null here.
            return other != null &&
                WhiteBalance.Equals(other.WhiteBalance) &&
                GammaCorrection.Equals(other.GammaCorrection) &&
                ToneMapping.Equals(other.ToneMapping) &&
                OutputLevels.Equals(other.OutputLevels);
        }
    }

    public class WhiteBalanceData : IEquatable<WhiteBalanceData>
    {
        public bool Enabled;
        public ColorSpace ColorSpace;
        public double ColorTemperature;

        public WhiteBalanceData(bool enabled, ColorSpace colorSpace, double colorTemperature)
        {
            Enabled = enabled;
            this.ColorSpace = colorSpace;
            ColorTemperature = colorTemperature;
        }

        public WhiteBalanceData(WhiteBalanceData other)
            : this(other.Enabled, other.ColorSpace, other.ColorTemperature)
        {
        }

        /// <summary>
        /// Exact double comparison means 6500.0 and a computed 6499.9999 are unequal. NaN never
        /// equals itself, so an object holding NaN is not equal even to its own copy.
        /// </summary>
        public bool Equals(WhiteBalanceData other)
        {
            return other != null && 
                Enabled == other.Enabled &&
                ColorSpace == other.ColorSpace &&
                ColorTemperature == other.ColorTemperature;
        }
    }

    public class GammaCorrectionData : IEquatable<GammaCorrectionData>
    {
        public double DisplayGamma;

        public GammaCorrectionData(double displayGamma)
        {
            DisplayGamma = displayGamma;
        }

        public GammaCorrectionData(GammaCorrectionData other)
            : this( other.DisplayGamma)
        {
        }

        public bool Equals(GammaCorrectionData other)
        {
            return other != null && DisplayGamma == other.DisplayGamma;
        }
    }

    public class ToneMappingData : IEquatable<ToneMappingData>
    {
        public ToneMappingType Type;

        public ReinhardToneMappingData Reinhard { get; private set; }
        public PhotolinearToneMappingData Photolinear { get; private set; }
        public SimpleToneMappingData Simple { get; private set; }

        /// <summary>
        /// Parameters for all three modes are kept whatever Type is selected, so changing Type does
        /// not lose the other modes' values.
        /// </summary>
        public ToneMappingData()
        {
            Type = ToneMappingType.None;
            Reinhard = new ReinhardToneMappingData(10.0, 0.1, 1.0);
            Photolinear = new PhotolinearToneMappingData(20.0, 0.01, 2.0);
            Simple = new SimpleToneMappingData(0.0, 1.0);
        }

        /// <summary>
        /// Type is an enum copied by value, and each mode's data gets a fresh instance.
        /// </summary>
        public ToneMappingData(ToneMappingData other)
        {
            Type = other.Type;
            Reinhard = new ReinhardToneMappingData(other.Reinhard);
            Photolinear = new PhotolinearToneMappingData(other.Photolinear);
            Simple = new SimpleToneMappingData(other.Simple);
        }

        public bool Equals(ToneMappingData other)
        {
            // Compares every mode's parameters, including those of modes that Type does not
            // select.
            return other != null &&
                Type == other.Type &&
                Reinhard.Equals(other.Reinhard) &&
                Photolinear.Equals(other.Photolinear) &&
                Simple.Equals(other.Simple);
        }
    }

    public class ReinhardToneMappingData : IEquatable<ReinhardToneMappingData>
    {
        public double Burn;
        public double PreScale;
        public double PostScale;

        public ReinhardToneMappingData(double burn, double preScale, double postScale)
        {
            Burn = burn;
            PreScale = preScale;
            PostScale = postScale;
        }

        public ReinhardToneMappingData(ReinhardToneMappingData other)
            : this(other.Burn, other.PreScale, other.PostScale)
        {
        }

        public bool Equals(ReinhardToneMappingData other)
        {
            return other != null && 
                Burn == other.Burn && 
                PreScale == other.PreScale &&
                PostScale == other.PostScale;
        }
    }

    public class PhotolinearToneMappingData : IEquatable<PhotolinearToneMappingData>
    {
        public double Sensitivity;
        public double Exposure;
        public double FStop;

        public PhotolinearToneMappingData(double sensitivity, double exposure, double fStop)
        {
            Sensitivity = sensitivity;
            Exposure = exposure;
            FStop = fStop;
        }
        public PhotolinearToneMappingData(PhotolinearToneMappingData other)
            : this(other.Sensitivity, other.Exposure, other.FStop)
        {
        }
        public bool Equals(PhotolinearToneMappingData other)
        {
            return other != null &&
                Sensitivity == other.Sensitivity &&
                Exposure == other.Exposure &&
                FStop == other.FStop;
        }
    }

    public class SimpleToneMappingData : IEquatable<SimpleToneMappingData>
    {
        public double Exposure;
        public double Contrast;

        public SimpleToneMappingData(SimpleToneMappingData other)
            : this(other.Exposure, other.Contrast)
        {
        }
        public SimpleToneMappingData(double exposure, double contrast)
        {
            Exposure = exposure;
            Contrast = contrast;
        }

        public bool Equals(SimpleToneMappingData other)
        {
            return other != null &&  
                Exposure == other.Exposure &&
                Contrast == other.Contrast;
        }
    }

    public class OutputLevelsData : IEquatable<OutputLevelsData>
    {
        public OutputLevelsCurrentState State;
        public double BlackLevel;
        public double WhiteLevel;
        public double RedLevel;
        public double GreenLevel;
        public double BlueLevel;

        /// <summary>
        /// Defaults set black to 0, white and each channel level to 100, and State to None.
        /// </summary>
        public OutputLevelsData()
        {
            State = OutputLevelsCurrentState.None;
            BlackLevel = 0.0;
            WhiteLevel = 100.0;
            RedLevel = 100.0;
            GreenLevel = 100.0;
            BlueLevel = 100.0;
        }

        public OutputLevelsData(
            OutputLevelsCurrentState state, 
            double blackLevel, 
            double whiteLevel,
            double redLevel,
            double greenLevel,
            double blueLevel)
        {

            State = state;
            BlackLevel = blackLevel;
            WhiteLevel = whiteLevel;
            RedLevel = redLevel;
            GreenLevel = greenLevel;
            BlueLevel = blueLevel;
        }

        /// <summary>
        /// Passes all six values in the order of the full constructor's parameters. A new field
        /// must be added to that constructor, to this list and to Equals.
        /// </summary>
        public OutputLevelsData(OutputLevelsData other)
            : this(other.State, other.BlackLevel, other.WhiteLevel, other.RedLevel, other.GreenLevel, other.BlueLevel)
        {
        }

        public bool Equals(OutputLevelsData other)
        {
            return other != null &&
                State == other.State &&
                BlackLevel == other.BlackLevel &&
                WhiteLevel == other.WhiteLevel &&
                RedLevel == other.RedLevel &&
                GreenLevel == other.GreenLevel &&
                BlueLevel == other.BlueLevel;
        }
    }
}
