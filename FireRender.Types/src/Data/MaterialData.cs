/*
 * Holds one material's description (colors, scalar factors, bump and reflection flags, texture
 * file names) as a value type whose setters are private, so values change only through the
 * constructors or the static helpers, which return altered copies. The main constructor stores
 * every argument and then appends the data's hash code to Id, so an Id identifies both the source
 * material and its contents. Replace maps a property name to the string form of that value, or
 * null, for callers that fill shader properties by name. Equality compares every field exactly,
 * and the hash code mixes the same fields.
 */
using System;

namespace FireRender.Types.Data
{
	/// <summary>
	/// This is a translation of the RenderStudio's material.cpp. Hence the sense of <see cref="Replace(string)"/>.
	/// It means that a texture with the specified name MUST be replaced by a texture from the respective map.
	/// </summary>
	public struct MaterialData : IEquatable<MaterialData>
	{
		/// <summary>
		/// After the main constructor, Id is the given id followed by "_" and the hash of the data,
		/// so equal ids with different contents give different Ids.
		/// </summary>
		public string Id { get; private set; }
		public string Name { get; private set; }

		public string ShaderName { get; private set; }
		public string FileName { get; private set; }

		public ColorData ColorDiffuse { get; private set; }
		public ColorData ColorSecond { get; private set; }
		public ColorData ColorSpecular { get; private set; }
		public float Diffuse { get; private set; }
		public float Specular { get; private set; }
		public float Reflectivity { get; private set; }
		public float Reflection { get; private set; }
		public float Emission { get; private set; }
		public float Transparency { get; private set; }
		public float BumpScale { get; private set; }
		public float ReflectiveRoughness { get; private set; }
		public float IndexOfRefraction { get; private set; }

		public bool BumpIsNormalMap { get; private set; }
		public bool BlurryReflection { get; private set; }

		/// <summary>
		/// Replace treats an empty file name the same as null and returns null for it.
		/// </summary>
		public string TextureFilename { get; private set; }
		public string BumpOrNormalTextureFilename { get; private set; }

		/// <summary>
		/// All parameters are optional, but a bare new MaterialData() on a struct runs the default
		/// zeroing initialisation, not this constructor, so Id gets no hash suffix in that case.
		/// </summary>
		public MaterialData(string id = null, string name = null, string shaderName = null, string fileName = null, ColorData colorDiffuse = default(ColorData), ColorData colorSecond = default(ColorData), ColorData colorSpecular = default(ColorData), float diffuse = 0, float specular = 0, float reflectivity = 0, float reflection = 0, float emission = 0, float transparency = 0, float bumpScale = 0, float reflectiveRoughness = 0, float indexOfRefraction = 0, bool bumpIsNormalMap = false, bool blurryReflection = false, string textureFilename = null, string bumpOrNormalTextureFilename = null)
		{
			Id = id;
			Name = name;

			ShaderName = shaderName;
			FileName = fileName;

			ColorDiffuse = colorDiffuse;
			ColorSecond = colorSecond;
			ColorSpecular = colorSpecular;
			Diffuse = diffuse;
			Specular = specular;
			Reflectivity = reflectivity;
			Reflection = reflection;
			Emission = emission;
			Transparency = transparency;
			BumpScale = bumpScale;
			ReflectiveRoughness = reflectiveRoughness;
			IndexOfRefraction = indexOfRefraction;

			BumpIsNormalMap = bumpIsNormalMap;
			BlurryReflection = blurryReflection;

			TextureFilename = textureFilename;
			BumpOrNormalTextureFilename = bumpOrNormalTextureFilename;

			// Note: "id" is the material ID provided by Unreal. Unreal *recycles* material ID for *different* materials.
			//       This can easily lead to reusing a cached material that does NOT correspond to Unreal's material.
			//       The hash code of the material's data is used to avoid reusing A. the wrong material or B. the missing material.
			Id = $"{Id}_{GetHashCode()}";
		}

		/// <summary>
		/// Copies Id as it already is, without appending a second hash suffix, so a copy keeps the
		/// source's Id.
		/// </summary>
		public MaterialData(MaterialData data)
		{
			Id = data.Id;
			Name = data.Name;

			ShaderName = data.ShaderName;
			FileName = data.FileName;

			ColorDiffuse = data.ColorDiffuse;
			ColorSecond = data.ColorSecond;
			ColorSpecular = data.ColorSpecular;
			Diffuse = data.Diffuse;
			Specular = data.Specular;
			Reflectivity = data.Reflectivity;
			Reflection = data.Reflection;
			Emission = data.Emission;
			Transparency = data.Transparency;
			BumpScale = data.BumpScale;
			ReflectiveRoughness = data.ReflectiveRoughness;
			IndexOfRefraction = data.IndexOfRefraction;

			BumpIsNormalMap = data.BumpIsNormalMap;
			BlurryReflection = data.BlurryReflection;

			TextureFilename = data.TextureFilename;
			BumpOrNormalTextureFilename = data.BumpOrNormalTextureFilename;
		}

		/// <summary>
		/// Checks if the material contains specific texture file name and replaces it with a substitute one.
		/// </summary>
		/// <param name="propertyName">Shader property to be checked.</param>
		/// <returns>A non-null string if a texture is to be replaced. Null otherwise.</returns>
		public string Replace(string propertyName)
		{
			// Matching is exact and case-sensitive, so an unknown or misspelled name falls through
			// to the final null.
			switch(propertyName)
			{
				case "ColorDiffuse":
					return ColorDiffuse.toNormalizedColorString();
				case "ColorSecond":
					return ColorSecond.toNormalizedColorString();
				case "ColorSpecular":
					return ColorSpecular.toNormalizedColorString();
				case "Diffuse":
					// float and bool ToString use the current culture's format, so a value of 0.5
					// may come out as "0,5" on some systems, and a bool comes out as "True" or
					// "False".
					return Diffuse.ToString();
				case "Specular":
					return Specular.ToString();
				case "Reflectivity":
					return Reflectivity.ToString();
				case "Reflection":
					return Reflection.ToString();
				case "Emission":
					return Emission.ToString();
				case "Transparency":
					return Transparency.ToString();
				case "BumpScale":
					return BumpScale.ToString();
				case "ReflectiveRoughness":
					return ReflectiveRoughness.ToString();
				case "IndexOfRefraction":
					return IndexOfRefraction.ToString();
				case "BumpIsNormalMap":
					return BumpIsNormalMap.ToString();
				case "BlurryReflection":
					return BlurryReflection.ToString();
				case "TextureFilename":
					// Null means no texture to substitute, so an empty name must not be passed on
					// as a replacement.
					return !string.IsNullOrEmpty(TextureFilename) ? TextureFilename : null;
				case "BumpOrNormalTextureFilename":
					return !string.IsNullOrEmpty(BumpOrNormalTextureFilename) ? BumpOrNormalTextureFilename : null;
			}
			return null;
		}

		#region Static Methods

		/// <summary>
		/// Returns a copy of the source material with Reflection equal to Specular.
		/// </summary>
		/// <param name="frMaterial">A data to be copied and changed.</param>
		/// <returns>A data with Reflection equal to Specular, all other properties are copied unchanged from the original.</returns>
		public static MaterialData SetReflectionSpecular(MaterialData frMaterial)
		{
			// The struct is passed by value, so this changes only the local copy and the caller's
			// variable stays as it was until it takes the return value. Id is not recomputed, so
			// its hash suffix still reflects the old Reflection.
			frMaterial.Reflection = frMaterial.Specular;
			return frMaterial;
		}

		public static MaterialData SetBumpOrNormalTextureFilename(MaterialData frMaterial, string value)
		{
			// Same copy semantics as SetReflectionSpecular, and Id again keeps its old hash
			// suffix.
			frMaterial.BumpOrNormalTextureFilename = value;
			return frMaterial;
		}
		#endregion

		public override bool Equals(object obj)
		{
			// Anything that is not a MaterialData, null included, goes to ValueType.Equals, which
			// returns false for it.
			if(obj is MaterialData)
				return Equals((MaterialData)obj);
			return base.Equals(obj);
		}

		/// <summary>
		/// No null check is needed, since a struct operand can never be null.
		/// </summary>
		public static bool operator==(MaterialData first, MaterialData second)
		{
			return first.Equals(second);
		}

		public static bool operator!=(MaterialData first, MaterialData second)
		{
			return !(first == second);
		}

		public bool Equals(MaterialData other)
		{
			// Floats are compared exactly with no tolerance, and strings go through object.Equals,
			// so two null strings match and a null never throws. Id takes part, so two materials
			// match only if they were built with the same raw id and the same data.
			if(object.Equals(Id, other.Id) && object.Equals(Name, other.Name) && object.Equals(ShaderName, other.ShaderName) && object.Equals(FileName, other.FileName) && ColorDiffuse.Equals(other.ColorDiffuse) && ColorSecond.Equals(other.ColorSecond) && ColorSpecular.Equals(other.ColorSpecular) && Diffuse.Equals(other.Diffuse) && Specular.Equals(other.Specular) && Reflectivity.Equals(other.Reflectivity) && Reflection.Equals(other.Reflection) && Emission.Equals(other.Emission) && Transparency.Equals(other.Transparency) && BumpScale.Equals(other.BumpScale) && ReflectiveRoughness.Equals(other.ReflectiveRoughness) && IndexOfRefraction.Equals(other.IndexOfRefraction) && BumpIsNormalMap.Equals(other.BumpIsNormalMap) && BlurryReflection.Equals(other.BlurryReflection) && object.Equals(TextureFilename, other.TextureFilename) && object.Equals(BumpOrNormalTextureFilename, other.BumpOrNormalTextureFilename))
				return true;

			return false;
		}

		/// <summary>
		/// Each step multiplies by 53 and then XORs in the next field's hash; for example, the
		/// first step gives 47 * 53 = 2491, then XOR with Id's hash. Null strings are skipped
		/// rather than mixed in. Inside the main constructor this runs while Id is still the raw
		/// id, so calling it later on the finished struct, whose Id now has the suffix, gives a
		/// different number from the one in that suffix.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int hash = 47;
				if(Id != null)
					hash = hash * 53 ^ Id.GetHashCode();
				if(Name != null)
					hash = hash * 53 ^ Name.GetHashCode();
				if(ShaderName != null)
					hash = hash * 53 ^ ShaderName.GetHashCode();
				if(FileName != null)
					hash = hash * 53 ^ FileName.GetHashCode();
				hash = hash * 53 ^ ColorDiffuse.GetHashCode();
				hash = hash * 53 ^ ColorSecond.GetHashCode();
				hash = hash * 53 ^ ColorSpecular.GetHashCode();
				hash = hash * 53 ^ Diffuse.GetHashCode();
				hash = hash * 53 ^ Specular.GetHashCode();
				hash = hash * 53 ^ Reflectivity.GetHashCode();
				hash = hash * 53 ^ Reflection.GetHashCode();
				hash = hash * 53 ^ Emission.GetHashCode();
				hash = hash * 53 ^ Transparency.GetHashCode();
				hash = hash * 53 ^ BumpScale.GetHashCode();
				hash = hash * 53 ^ ReflectiveRoughness.GetHashCode();
				hash = hash * 53 ^ IndexOfRefraction.GetHashCode();
				hash = hash * 53 ^ BumpIsNormalMap.GetHashCode();
				hash = hash * 53 ^ BlurryReflection.GetHashCode();
				if(TextureFilename != null)
					hash = hash * 53 ^ TextureFilename.GetHashCode();
				if(BumpOrNormalTextureFilename != null)
					hash = hash * 53 ^ BumpOrNormalTextureFilename.GetHashCode();
				return hash;
			}
		}

		public override string ToString()
		{
			// ColorDiffuse is written in the same normalized form that Replace returns, while the
			// other two colors use their own ToString. Each entry ends with CRLF except the last.
			return $"Id {Id};\r\n" + $"Name = {Name};\r\n" + $"ShaderName = {ShaderName};\r\n" + $"FileName = {FileName};\r\n" + $"ColorDiffuse = {ColorDiffuse.toNormalizedColorString()};\r\n" + $"ColorSecond = {ColorSecond.ToString()};\r\n" + $"ColorSpecular = {ColorSpecular.ToString()};\r\n" + $"Diffuse = {Diffuse.ToString()};\r\n" + $"Specular = {Specular.ToString()};\r\n" + $"Reflectivity = {Reflectivity.ToString()};\r\n" + $"Reflection = {Reflection.ToString()};\r\n" + $"Emission = {Emission.ToString()};\r\n" + $"Transparency = {Transparency.ToString()};\r\n" + $"BumpScale = {BumpScale.ToString()};\r\n" + $"ReflectiveRoughness = {ReflectiveRoughness.ToString()};\r\n" + $"IndexOfRefraction = {IndexOfRefraction.ToString()};\r\n" + $"BumpIsNormalMap = {BumpIsNormalMap.ToString()};\r\n" + $"BlurryReflection = {BlurryReflection.ToString()};\r\n" + $"TextureFilename = {TextureFilename};\r\n" + $"BumpOrNormalTextureFilename = {BumpOrNormalTextureFilename};";
		}
	}
}
