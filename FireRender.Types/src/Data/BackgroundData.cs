/*
 * Holds a scene's background and environment settings, with value equality, hashing and cloning.
 * Equals and GetHashCode cover every property. RecreateBackgroundRequired checks only a subset of
 * them, so a caller can tell a change that needs the background rebuilt from one that only alters
 * lighting or orientation values. Clone gives the copy its own SkyData, so later edits to one
 * instance's sky fields leave the other unchanged.
 */
using System;
using FireRender.Types.Maths;

namespace FireRender.Types.Data {
    public class BackgroundData : IEquatable<BackgroundData>, ICloneable {
        public string EnvImage { get; set; } = "";
        public string BackgroundImage { get; set; } = "";
        public int BottomGradientColor { get; set; }
        public int TopGradientColor { get; set; }
        public ColorData EnvColor { get; set; } = new ColorData(255, 255, 255, 255);
        public float RenderingBrightness { get; set; }
        public float SceneReflectivity { get; set; }
        public float EnvRotation { get; set; }
        public Vector3 YDirection { get; set; }
        public Vector3? ZDirection { get; set; }
        public EnvironmentType EnvType { get; set; }
        public SkyData Sky { get; set; } = new SkyData();
        public BackgroundTypes Type { get; set; }

        public override bool Equals(object obj) {
            // Any other type falls to object's reference equality, so a non-BackgroundData
            // argument returns false.
            if (obj is BackgroundData)
                return Equals((BackgroundData) obj);

            return base.Equals(obj);
        }

        /// <summary>
        /// Null on the left is tested by reference, so Equals never runs on null. Two nulls are
        /// equal, and null on the right reaches Equals, which returns false.
        /// </summary>
        public static bool operator ==(BackgroundData first, BackgroundData second) => ReferenceEquals(first, null) ? ReferenceEquals(second, null) : first.Equals(second);

        public static bool operator !=(BackgroundData first, BackgroundData second) => !(first == second);
        
        /// <summary>
        /// Returns true when other is null, or when the type, either image path, either gradient
        /// color, the environment type or the sky differs. Brightness, reflectivity, rotation,
        /// EnvColor and both directions are left out, so changing only those returns false. Since
        /// SkyData.Equals ignores date, time and location while its Type is Analytical, edits to
        /// those sky fields also return false in that mode.
        /// </summary>
        public bool RecreateBackgroundRequired(BackgroundData other)
        {
            if (other == null)
                return true;

            return
            !   (   Type.Equals(other.Type)
                &&  object.Equals(EnvImage, other.EnvImage)
                &&  object.Equals(BackgroundImage, other.BackgroundImage)
                &&  BottomGradientColor.Equals(other.BottomGradientColor)
                &&  TopGradientColor.Equals(other.TopGradientColor)
                &&  EnvType.Equals(other.EnvType)
                &&  Sky.Equals(other.Sky)
                );
        }

        public bool Equals(BackgroundData other) {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;

            return Type.Equals(other.Type) &&
                   object.Equals(EnvImage, other.EnvImage) &&
                   object.Equals(BackgroundImage, other.BackgroundImage) &&
                   BottomGradientColor.Equals(other.BottomGradientColor) &&
                   TopGradientColor.Equals(other.TopGradientColor) &&
                   RenderingBrightness.Equals(other.RenderingBrightness) &&
                   SceneReflectivity.Equals(other.SceneReflectivity) &&
                   EnvRotation.Equals(other.EnvRotation) &&
                   EnvColor.Equals(other.EnvColor) &&
                   YDirection.Equals(other.YDirection) &&
                   ZDirection.Equals(other.ZDirection) &&
                   EnvType.Equals(other.EnvType) &&
                   Sky.Equals(other.Sky);
        }

        /// <summary>
        /// Starting from 47, each member is folded in as result * 53 XOR its hash. unchecked lets
        /// the product wrap instead of throwing. With Type cast to 0, the first step gives 47 * 53
        /// = 2491, and 2491 ^ 0 = 2491.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                var result = 47;
                result = (result * 53) ^ (int)Type;
                // A null image name is skipped, leaving result unchanged for that step.
                if (EnvImage != null)
                    result = (result * 53) ^ EnvImage.GetHashCode();
                if (BackgroundImage != null)
                    result = (result * 53) ^ BackgroundImage.GetHashCode();

                result = (result * 53) ^ BottomGradientColor.GetHashCode();
                result = (result * 53) ^ TopGradientColor.GetHashCode();
                result = (result * 53) ^ RenderingBrightness.GetHashCode();
                result = (result * 53) ^ SceneReflectivity.GetHashCode();
                result = (result * 53) ^ EnvRotation.GetHashCode();
                result = (result * 53) ^ EnvColor.GetHashCode();
                result = (result * 53) ^ YDirection.GetHashCode();
                result = (result * 53) ^ ZDirection.GetHashCode();
                result = (result * 53) ^ EnvType.GetHashCode();
                result = (result * 53) ^ Sky.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// Sky alone is rebuilt through the SkyData copy constructor, so the clone owns a separate
        /// sky object.
        /// </summary>
        public object Clone() => new BackgroundData() {
            BottomGradientColor = BottomGradientColor,
            EnvColor = EnvColor,
            EnvImage = EnvImage,
            EnvRotation = EnvRotation,
            BackgroundImage = BackgroundImage,
            RenderingBrightness = RenderingBrightness,
            SceneReflectivity = SceneReflectivity,
            TopGradientColor = TopGradientColor,
            Type = Type,
            YDirection = YDirection,
            ZDirection = ZDirection,
            EnvType = EnvType,
            Sky = new SkyData(Sky)
        };
    }
}
