/*
 * Builds ProRender material node graphs for meshes and keeps them in a static cache keyed by
 * material data Id. Init reuses a cached shader when its data still matches; otherwise it builds
 * nodes from a matching XML template, or falls back to a default graph derived from name hints and
 * material values. Either way the base shader goes through GetDecalSequence, which stacks the
 * decals that apply to the mesh's group and face on top of it, and the top of that stack becomes
 * the mesh's material. The cache, mesh groups, emissive lists, decal data and material system
 * handle are static and shared by all workers, so the later static calls rewire existing nodes in
 * place. UpdateDecalShaders must supply decal data before the first Init, because building a
 * sequence reads it.
 */
using static FireRender.LANLETRA.RenderEngine.Core.Rpr;
using FireRender.LANLETRA.RenderEngine.Core;
using FireRender.LANLETRA.RenderEngine.Images;
using FireRender.LANLETRA.RenderEngine.Shapes;
using FireRender.LANLETRA.RenderEngine.XMLParser;
using FireRender.Types.Common;
using FireRender.Types.Data;
using FireRender.Types.Enums;
using FireRender.Types.Maths;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    /// <summary>
    /// Creates the Pro Render shaders for a mesh's material, either from an XML material template or from the material data itself.
    /// </summary>
    public class MaterialWorker
    {
        /// <summary>
        /// Keyed by material data Id. Init reuses an entry while its Data still matches, and the
        /// static decal methods walk its values. All workers share it; Init and CacheShader lock on
        /// it, but the static update methods iterate it without taking the lock.
        /// </summary>
        public static IDictionary<string, ShaderInfo> ShaderCache { get; } = new Dictionary<string, ShaderInfo>();
        /// <summary>
        /// Per-worker list of the nodes built from an XML template, each stored with its node name,
        /// so connection options can find the node they reference by name. CreateShader fills it.
        /// </summary>
        private readonly List<ShaderInfo> _createdShaders = new List<ShaderInfo>();

        private MaterialData _data;
        /// <summary>
        /// Set only by UpdateDecalShaders and read by GetDecalSequence and UpdateDecalSequence, so
        /// it must be assigned before any worker runs Init.
        /// </summary>
        private static DecalsData _decalsData;
        /// <summary>
        /// Emissive arithmetic nodes paired with their material data, so UpdateEmissiveShaders can
        /// rescale their color0 input when the multiplier changes.
        /// </summary>
        private static List<ShaderInfo> _emissiveShaders = new List<ShaderInfo>();
        /// <summary>
        /// Scales every emission value written to an emissive node. It starts at 1 and is replaced
        /// by UpdateEmissiveShaders, and nodes built afterwards use the new value.
        /// </summary>
        private static float _emissiveMultiplier = 1.0f;
        /// <summary>
        /// Keyed by the decal's emissive color node pointer, so each decal slot gets one
        /// EmissiveDecalShader however many times it is updated.
        /// </summary>
        private static Dictionary<IntPtr, EmissiveDecalShader> _emissiveDecalShaders = new Dictionary<IntPtr, EmissiveDecalShader>();
        /// <summary>
        /// Passed to ShaderInfo.AddMesh so the groups a mesh is placed in are shared across all
        /// workers and materials.
        /// </summary>
        private static Dictionary<RprShape, MeshGroup> _meshGroups = new Dictionary<RprShape, MeshGroup>();
        /// <summary>
        /// Matched as case-insensitive substrings of the shader name. For example, "chainlinksteel"
        /// counts as metal because it contains "Steel".
        /// </summary>
        private readonly string[] MetalHints = new string[]{"Steel", "Chrome", "Aluminum", "Bronze", "Brass", "Copper", "Nickel", "Zinc", "Magnesium", "Iron", "Titanium", "Tungsten", "Gold", "Silver", "Platinum", "Lead", "Galvanized", "spraypaint" };
        public static char[] VALUE_SEPARATORS = new char[] { ';', ',' };
        private readonly IntPtr _context;
        private readonly RprShape _mesh;
        /// <summary>
        /// This field and the next two are static, so each constructor overwrites them and the
        /// static decal methods use whichever worker was constructed last. Every node created in
        /// this class is appended to _shaders.
        /// </summary>
        private static IList<IntPtr> _shaders;
        private static IntPtr _matsys;
        private static RprImages _images;
        /// <summary>
        /// Cleared at the start of UpdateDecalShaders and set by any decal step that rewires a node
        /// or changes a mesh material; UpdateDecalShaders returns it.
        /// </summary>
        private static bool _modified;
        private readonly XmlInfo _xmlInfo;
        private readonly string _groupId;

        /// <summary>
        /// Counts how often each shader name has gone through CreateRPRShader, so descriptions get
        /// unique suffixes: the first "Steel" becomes "Steel_1" and the second becomes "Steel_2".
        /// </summary>
        public static Dictionary<string, int> MatCounters = new Dictionary<string, int>();
        /// <summary>
        /// Resolved image paths, keyed by shader name plus the path asked for (the material data's,
        /// else the option's value), so a template image is looked up only once per material.
        /// </summary>
        public static Dictionary<string, string> ImagePaths = new Dictionary<string, string>();

        /// <summary>
        /// Only stores its arguments. No nodes are created until Init runs.
        /// </summary>
        public MaterialWorker(IntPtr context, RprShape mesh, IntPtr matsys, RprImages images, MaterialData data, IList<IntPtr> shadersList, XmlInfo xmlInfo, string groupId)
        {
            _context = context;
            _mesh = mesh;
            _matsys = matsys;
            _data = data;
            _shaders = shadersList;
            _images = images;
            _xmlInfo = xmlInfo;
            _groupId = groupId;
        }



        /// <summary>
        /// Decides between reusing the cached shader for this material Id and building a new one.
        /// The whole decision runs under the cache lock, so two workers with the same Id cannot
        /// both build at once.
        /// </summary>
        public void Init()
        {
            lock(ShaderCache)
            {
                // On a miss, cacheInfo stays null, so cachedShader falls back to zero and
                // dataChanged is true. Either case forces a rebuild.
                ShaderCache.TryGetValue(_data.Id, out ShaderInfo cacheInfo);
                var cachedShader = cacheInfo?.Shader ?? IntPtr.Zero;
                var dataChanged = (cacheInfo?.Data != _data);

                // data changed
                try
                {
                    if (cachedShader == IntPtr.Zero || dataChanged)
                    {
                        // The XML template is tried first. CreateRPRShader's default graph is used
                        // only when no template exists or none of its nodes is marked Main.
                        if (!InitTemplate())
                            CreateRPRShader();
                    }
                    else
                    {
                        // Reuse path: the mesh joins its group on the cached entry, and the decal
                        // sequence for that group and mesh supplies the final shader, which may be
                        // the base shader itself when no decals apply.
                        var group = cacheInfo.AddMesh(_mesh, _groupId, _meshGroups);
                        var sequence = GetDecalSequence(cacheInfo.Shader, cacheInfo, group, _mesh);
                        _mesh.SetMaterial(sequence.Shader);
                    }
                }
                catch(Exception ex)
                {
                    // Any failure while building is logged and swallowed here, so one bad material
                    // does not abort the caller's loop over meshes.
                    Log.Error("Unable to create ProRender shader", ex);
                }
            }
        }

        /// <summary>
        /// Returns true only when the template produced a main node, which is then applied to the
        /// mesh and cached. A false result tells Init to build the default graph.
        /// </summary>
        private bool InitTemplate()
        {
            if (_xmlInfo == null || _data.ShaderName == null)
                return false;

            if (!_xmlInfo.Materials.ContainsKey(_data.ShaderName))
                return false;

            var xmlMat = _xmlInfo.Materials[_data.ShaderName];
            var paramsWithValues = new Dictionary<string, XmlParameter>();

            // Create dictionary of the properties in the Material element of the XML
            if (xmlMat.Properties != null)
            {
                // Builds the effective parameter set. A non-empty data value that differs from the
                // template replaces it. Otherwise the template value is kept if it is non-empty. A
                // property with neither is left out, so options that reference it see no
                // parameter.
                foreach (var key in xmlMat.Properties.Keys)
                {
                    // Get the property
                    var propertyToSet = xmlMat.Properties[key];

                    // Check if there's any material data for the property
                    var dataValue = _data.Replace(key);
                    // Example: a template property "Color" with value "1,1,1" and data returning
                    // "0.5,0.5,0.5" becomes a new parameter holding the data value with the
                    // template's type.
                    if (!String.IsNullOrEmpty(dataValue) && !propertyToSet.Value.Equals(dataValue))
                    {
                        var replaceProp = new XmlParameter(key, propertyToSet.Type, dataValue);
                        paramsWithValues.Add(key, replaceProp);
                    }
                    else if (!String.IsNullOrEmpty(propertyToSet.Value))
                    {
                        paramsWithValues.Add(key, propertyToSet);
                    }
                }
            }

            // The material names a shader definition, and its nodes are created in the order they
            // are listed.
            XmlShader xmlShader = _xmlInfo.Shaders.FirstOrDefault(f => f.Name == xmlMat.Shader);
            var mainShader = IntPtr.Zero;
            var deferredConnectionOptionList = new List<ConnectionOptionInfo>();
            if (xmlShader != null)
            {
                foreach (var xmlShaderNode in xmlShader.Nodes)
                {
                    var shader = CreateShader(deferredConnectionOptionList, xmlMat.Shader, xmlShaderNode, paramsWithValues);
                    // CreateShader returns non-zero only for nodes marked Main, so the last Main
                    // node in the list becomes the material's root.
                    if(shader != IntPtr.Zero)
                    {
                        mainShader = shader;
                    }
                }
            }

            // Without a main node nothing is applied or cached, and Init falls back to
            // CreateRPRShader.
            if (mainShader != IntPtr.Zero)
            {
                foreach(var info in deferredConnectionOptionList)
                {
                    // Connections that pointed at nodes not yet created when their option was read
                    // are retried now that every template node exists. Failures are only logged.
                    if (!info.SetOptionOnShader(_createdShaders))
                    {
                        Log.Warning($"Failed to set deferred connection to {info.referencedNodeName.ShaderName}");
                    }
                }
                // The main shader is applied first, then replaced by the top of the decal stack
                // computed from it.
                _mesh.SetMaterial(mainShader);
                var shaderInfo = new ShaderInfo
                {
                    Id = _data.Id,
                    Shader = mainShader,
                    Data = _data
                };
                var group = shaderInfo.AddMesh(_mesh, _groupId, _meshGroups);
                var sequence = GetDecalSequence(shaderInfo.Shader, shaderInfo, group, _mesh);
                _mesh.SetMaterial(sequence.Shader);
                CacheShader(shaderInfo);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates one ProRender node from a template node and applies its options. The type string
        /// loses its "FR_MATERIAL_NODE_" prefix before parsing, so "FR_MATERIAL_NODE_DIFFUSE"
        /// becomes DIFFUSE. An unparseable type creates nothing and returns zero.
        /// </summary>
        private IntPtr CreateShader(List<ConnectionOptionInfo> deferredConnectionOptionList, string shaderName, XmlShaderNode xmlNode, Dictionary<string, XmlParameter> xmlParams)
        {
            var ret = IntPtr.Zero;
            MaterialNodeType nodeType;
            if (Enum.TryParse(xmlNode.NodeType.Replace("FR_MATERIAL_NODE_", ""), out nodeType))
            {
                var shaderInfo = new ShaderInfo();
                shaderInfo.Name = xmlNode.Name;
                Log.Debug("SHADER NODE - " + nodeType.ToString());
                Rpr.MaterialSystemCreateNode(_matsys, nodeType, out IntPtr shaderPtr);
                // Node names take the form "shaderName.nodeName".
                Rpr.ObjectSetName(shaderPtr, shaderName + "." + shaderInfo.Name);
                _shaders.Add(shaderPtr);
                foreach (var opt in xmlNode.Options)
                {
                    // Options are set before the node is added to _createdShaders, so a connection
                    // that names this same node is deferred rather than resolved here.
                    SetOption(deferredConnectionOptionList, shaderPtr, shaderName, opt, nodeType, xmlParams);
                }
                shaderInfo.Shader = shaderPtr;
                _createdShaders.Add(shaderInfo);

                if (xmlNode.Main)
                    ret = shaderPtr;
            }
            return ret;
        }

        /// <summary>
        /// Applies one template option to a node. The option's own value is used together with the
        /// matching material parameter, when one exists, and the option type decides how the pair
        /// is parsed and which input setter is called.
        /// </summary>
        private void SetOption(List<ConnectionOptionInfo> deferredConnectionOptionList, IntPtr shader, string shaderName, XmlShaderOption option, MaterialNodeType nodeType, Dictionary<string, XmlParameter> xmlParams)
        {
            XmlOptionType optionType;
            if (Enum.TryParse(option.Type, out optionType))
            {
                XmlParameter matXmlParam = null;
                // matXmlParam stays null when the option names no parameter or the parameter was
                // dropped while merging, and the value classes then get null as their override.
                if (option.Parameter != null && xmlParams.ContainsKey(option.Parameter))
                {
                    matXmlParam = xmlParams[option.Parameter];
                }

                var value = option.Value;
                switch (optionType)
                {
                    case XmlOptionType.CONNECTION:
                    case XmlOptionType.SHADER:
                        var shaderValue = new XMLMaterialShaderOptionValue(value, option.Parameter);
                        // Connects immediately if the referenced node was already created for this
                        // template; otherwise the connection is queued for InitTemplate to retry
                        // after all nodes exist.
                        if(!ConnectionOptionInfo.SetShaderInputNameOption(_createdShaders, shader, option.Name, shaderValue))
                        {
                            deferredConnectionOptionList.Add(new ConnectionOptionInfo(shader, option.Name, shaderValue));
                        }
                        break;
                    case XmlOptionType.COLOR:
                        // A color that cannot be parsed leaves the input untouched.
                        var colorValue = new XMLMaterialColorOptionValue(value, matXmlParam?.Value);
                        if (colorValue.Color != null)
                        {
                            var color = colorValue.Color.Value;
                            // When a multiplier parameter is named but is missing or is not a
                            // number, the color input is not set at all.
                            if (!String.IsNullOrEmpty(option.Multiplier))
                            {
                                float mult;
                                if (xmlParams.ContainsKey(option.Multiplier) && float.TryParse(xmlParams[option.Multiplier].Value, out mult))
                                {
                                    SetColor(nodeType, color, shader, mult, option.Name);    
                                }
                            }
                            else
                            {
                                SetColor(nodeType, color, shader, 1f, option.Name);
                            }
                        }
                        break;
                    case XmlOptionType.FLOAT1:
                        var float1Material = new XMLMaterialFloat1OptionValue(value, matXmlParam?.Value);
                        // Only the first component carries the value; the other three are written
                        // as 1.
                        Rpr.MaterialNodeSetInputF(shader, option.Name, float1Material.Value, 1f, 1f, 1f);
                        break;
                    case XmlOptionType.FLOAT4:
                        var float4Material = new XMLMaterialFloat4OptionValue(value, matXmlParam?.Value);
                        // A FLOAT4 without a parsed value is skipped rather than written as zeros.
                        if (float4Material.hasValue())
                        {
                            Log.Debug($"{option.Name} <= {float4Material.Value[0]}, {float4Material.Value[1]}, {float4Material.Value[2]}, {float4Material.Value[3]}");
                            Rpr.MaterialNodeSetInputF(shader, option.Name, float4Material.Value[0], float4Material.Value[1], float4Material.Value[2], float4Material.Value[3]);
                        }
                        break;
                    case XmlOptionType.UINT:
                        var uintMaterial = new XMLMaterialUintOptionValue(value, matXmlParam?.Value);
                        Rpr.MaterialNodeSetInputU(shader, option.Name, uintMaterial.Value);
                        break;
                    case XmlOptionType.IMAGE:
                    case XmlOptionType.FILE_PATH:
                        string imagePath = null;
                        // The lookup key is the material's shader name followed by the parameter
                        // value, or the option value when there is no parameter. A path resolved
                        // once is reused for later meshes with the same material, including a null
                        // result.
                        if (!ImagePaths.TryGetValue(_data.ShaderName + (matXmlParam?.Value ?? value), out imagePath)) {
                            var filePathMaterial = new XMLMaterialSolidworksFilePathOptionValue(shaderName, value, matXmlParam?.Value, _data.FileName, option);
                            imagePath = filePathMaterial.Value;
                            ImagePaths.Add(_data.ShaderName + (matXmlParam?.Value ?? value), imagePath);
                        }
                        if (imagePath != null)
                        {
                            RprImage rprImg = _images.GetImage(imagePath, ImageWrapType.REPEAT);
                            // The image always goes to the node's "data" input, whatever the
                            // option's name is.
                            Rpr.MaterialNodeSetInputImageData(shader, "data", rprImg.Ptr);
                        }
                        break;
                }
            }
            else
            {
                // Unknown option types are logged and skipped, and the remaining options of the
                // node are still applied.
                Log.Warning("ProRender shader - invalid Option type: " + option.Type);
            }
        }

        /// <summary>
        /// Builds a default graph from material values and name hints. A diffuse, transparent or
        /// refraction base is blended with a reflection layer weighted by a Fresnel node. Emission
        /// and mesh cut-outs are layered on top, and the result is cached with a descriptive name.
        /// </summary>
        private void CreateRPRShader()
        {
            // All substitutions below work on this copy. _data is what gets cached and compared
            // against in Init.
            MaterialData matData = new MaterialData(_data);

            bool valid = false;
            bool isMetal = false;
            bool isMatte = false;
            bool isGlass = false;
            bool isPlastic = false;
            bool isCloth = false;
            IntPtr ret = IntPtr.Zero;

            if (!isMetal)
            {
                // The loop stops at the first hint found in the shader name.
                foreach (var hint in MetalHints)
                {
                    isMetal = matData.ShaderName.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isMetal)
                    {
                        break;
                    }
                }
            }

            if (!isMetal)
            {
                // Materials whose file name contains "metal" count as metal even when no hint
                // matched.
                isMetal = matData.FileName.IndexOf("metal", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (isMetal)
            {
                // Matte only lowers roughness further in the reflection setup below.
                isMatte = matData.ShaderName.IndexOf("matte", StringComparison.OrdinalIgnoreCase) >= 0;

                // A burnished metal without its own bump map gets a brushed texture from the data
                // folder next to the running executable.
                if (matData.ShaderName.IndexOf("burnished", StringComparison.OrdinalIgnoreCase) >= 0 && String.IsNullOrEmpty(matData.BumpOrNormalTextureFilename))
                {
                    string dir;
                    using (var process = Process.GetCurrentProcess())
                    {
                        dir = System.IO.Path.GetDirectoryName(process.MainModule.FileName);
                    }
                    matData = MaterialData.SetBumpOrNormalTextureFilename(matData, System.IO.Path.Combine(dir, "data\\Images\\textures\\metal\\brushed\\burnished.jpg"));
                }
            }

            // Glass is detected from the file name, not the shader name.
            var isGlassy = matData.FileName.IndexOf("Glass", StringComparison.OrdinalIgnoreCase) >= 0;

            // Non-glass materials, and glass with an index of refraction below 1, count as valid;
            // glass with a usable IOR is valid too unless it is thick glass, a gemstone or a
            // liquid, which take a refraction node.
            if (!isGlassy || matData.IndexOfRefraction < 1)
            {
                valid = true;
            }
            else
            {
                valid = matData.ShaderName.IndexOf("thickglass", StringComparison.OrdinalIgnoreCase) < 0;

                if (valid)
                {
                    valid = matData.FileName.IndexOf("Gemstones", StringComparison.OrdinalIgnoreCase) < 0;
                }

                if (valid)
                {
                    valid = matData.FileName.IndexOf("Liquid", StringComparison.OrdinalIgnoreCase) < 0;
                }
            }

            // Powdercoat only changes how roughness is computed for the reflection layer.
            isCloth = matData.ShaderName.IndexOf("powdercoat", StringComparison.OrdinalIgnoreCase) >= 0;

            var isChainLink = matData.ShaderName.IndexOf("chainlinksteel", StringComparison.OrdinalIgnoreCase) >= 0;

            // These names mark materials whose texture or normal map drives a see-through cut-out,
            // applied near the end. Chain link also counts as metal through the "Steel" hint.
            isPlastic = isChainLink;

            if (!isPlastic)
            {
                isPlastic = matData.ShaderName.IndexOf("diamondmeshplastic", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (!isPlastic)
            {
                isPlastic = matData.ShaderName.IndexOf("perforatedrubber", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (!isPlastic)
            {
                isPlastic = matData.ShaderName.IndexOf("circularmeshplastic", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // The alpha is dropped here; every setter below writes 1 as the fourth component
            // instead.
            ColorData diffuseColor = new ColorData(matData.ColorDiffuse.r, matData.ColorDiffuse.g, matData.ColorDiffuse.b, 0f);
            ColorData specularColor = matData.ColorSpecular;
            var colorTex = IntPtr.Zero;
            var colorTexArith = IntPtr.Zero;

            // When a texture exists, an ARITHMETIC MUL node multiplies it by the diffuse color, so
            // a white texel under a diffuse of 0.8 yields 0.8. That product later replaces the
            // constant color on the base and emissive nodes.
            if (!string.IsNullOrEmpty(matData.TextureFilename))
            {
                var tex = _images.GetImage(matData.TextureFilename, ImageWrapType.REPEAT);
                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.IMAGE_TEXTURE, out colorTex);
                _shaders.Add(colorTex);
                Rpr.MaterialNodeSetInputImageData(colorTex, "data", tex.Ptr);
                Rpr.ObjectSetName(colorTex, "colorTex");

                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.ARITHMETIC, out colorTexArith);
                _shaders.Add(colorTexArith);
                Rpr.MaterialNodeSetInputU(colorTexArith, "op", (uint)MaterialNodeOp.MUL);
                Rpr.MaterialNodeSetInputN(colorTexArith, "color1", colorTex);
                Rpr.MaterialNodeSetInputF(colorTexArith, "color0", diffuseColor.r, diffuseColor.g, diffuseColor.b, 1);
            }

            var normalNode = IntPtr.Zero;
            var normalTex = IntPtr.Zero;
            // The same image node feeds either a NORMAL_MAP or a BUMP_MAP node, depending on
            // BumpIsNormalMap. The resulting node is attached to the base and reflection layers.
            if (!string.IsNullOrEmpty(matData.BumpOrNormalTextureFilename))
            {
                var texNormal = _images.GetImage(matData.BumpOrNormalTextureFilename, ImageWrapType.REPEAT);
                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.IMAGE_TEXTURE, out normalTex);
                Rpr.MaterialNodeSetInputImageData(normalTex, "data", texNormal.Ptr);

                if (matData.BumpIsNormalMap)
                {
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.NORMAL_MAP, out normalNode);
                }
                else
                {
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.BUMP_MAP, out normalNode);
                }

                _shaders.Add(normalTex);
                _shaders.Add(normalNode);

                Rpr.MaterialNodeSetInputN(normalNode, "color", normalTex);
                Rpr.ObjectSetName(normalNode, "normalTex");
            }

            var diffuseNode = IntPtr.Zero;


            // Non-glass: a diffuse base, optionally textured and normal-mapped, with an optional
            // transparent mix.
            if (!isGlassy)
            {
                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.DIFFUSE, out diffuseNode);
                _shaders.Add(diffuseNode);
                Rpr.ObjectSetName(diffuseNode, "diffuse");
                Rpr.MaterialNodeSetInputF(diffuseNode, "color", diffuseColor.r, diffuseColor.g, diffuseColor.b, 1);

                if (colorTexArith != IntPtr.Zero)
                {
                    // Connecting a node to "color" overrides the constant color set just above.
                    Rpr.MaterialNodeSetInputN(diffuseNode, "color", colorTexArith);
                }

                if (normalNode != IntPtr.Zero)
                {
                    Rpr.MaterialNodeSetInputN(diffuseNode, "normal", normalNode);
                }

                // Example: Transparency 0.3 gives a blend weight of 0.3, so about 30% of the
                // result comes from the white transparent node and 70% from the diffuse node.
                if (matData.Transparency > Compare.Tolerance)
                {
                    IntPtr transpNode = IntPtr.Zero;
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.TRANSPARENT, out transpNode);
                    _shaders.Add(transpNode);
                    Rpr.MaterialNodeSetInputF(transpNode, "color", 1, 1, 1, 1);
                    Rpr.ObjectSetName(transpNode, "transparency");

                    var transparencyBlend = IntPtr.Zero;
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.BLEND, out transparencyBlend);
                    _shaders.Add(transparencyBlend);
                    Rpr.MaterialNodeSetInputN(transparencyBlend, "color0", diffuseNode);
                    Rpr.MaterialNodeSetInputN(transparencyBlend, "color1", transpNode);

                    Rpr.MaterialNodeSetInputF(
                        transparencyBlend,
                        "weight",
                        matData.Transparency,
                        matData.Transparency,
                        matData.Transparency,
                        1);
                    diffuseNode = transparencyBlend;
                }
            }
            else
            {
                // Glass with transparency becomes a refraction node using the IOR when valid is
                // false (thick glass, gemstones, liquids), or a plain transparent node otherwise.
                // Glass without transparency is shaded as diffuse.
                if (matData.Transparency > Compare.Tolerance)
                {
                    if (!valid)
                    {
                        Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.REFRACTION, out diffuseNode);
                        Rpr.MaterialNodeSetInputF(diffuseNode, "ior", matData.IndexOfRefraction, matData.IndexOfRefraction, matData.IndexOfRefraction, 1);
                        isGlass = true;
                    }
                    else
                    {
                        Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.TRANSPARENT, out diffuseNode);
                    }

                    Rpr.ObjectSetName(diffuseNode, "transparency");
                    Rpr.MaterialNodeSetInputF(diffuseNode, "color", diffuseColor.r, diffuseColor.g, diffuseColor.b, 1);
                }
                else
                {
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.DIFFUSE, out diffuseNode);
                    Rpr.ObjectSetName(diffuseNode, "diffuse");
                    Rpr.MaterialNodeSetInputF(diffuseNode, "color", diffuseColor.r, diffuseColor.g, diffuseColor.b, 1);
                }

                _shaders.Add(diffuseNode);

                if (colorTexArith != IntPtr.Zero)
                {
                    Rpr.MaterialNodeSetInputN(diffuseNode, "color", colorTexArith);
                }

                // The normal map is attached to the glass base only when it is a refraction node.
                if (normalNode != IntPtr.Zero && !valid)
                {
                    Rpr.MaterialNodeSetInputN(diffuseNode, "normal", normalNode);
                }
            }

            var reflectionNode = IntPtr.Zero;

            // Example: ReflectiveRoughness 0.2 gives 0.04; matte or cloth cubes it to 0.008; matte
            // then raises that to the 0.01 floor.
            float reflection_roughness = 0;
            if (matData.BlurryReflection)
            {
                reflection_roughness = matData.ReflectiveRoughness * matData.ReflectiveRoughness;
                if (isMatte || isCloth)
                {
                    reflection_roughness = reflection_roughness * matData.ReflectiveRoughness;
                    if (isMatte)
                    {
                        if (reflection_roughness < 0.01f)
                        {
                            reflection_roughness = 0.01f;
                        }
                    }
                }
            }

            // Zero roughness gives a perfect mirror REFLECTION node, and anything above tolerance
            // gives a MICROFACET node with that roughness.
            if (reflection_roughness < Compare.Tolerance)
            {
                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.REFLECTION, out reflectionNode);
            }
            else
            {
                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.MICROFACET, out reflectionNode);
                Rpr.MaterialNodeSetInputF(reflectionNode, "roughness", reflection_roughness, reflection_roughness, reflection_roughness, 1);
            }

            _shaders.Add(reflectionNode);
            // Metal reflections are tinted by the diffuse color; other materials use the specular
            // color.
            if (isMetal)
            {
                Rpr.MaterialNodeSetInputF(reflectionNode, "color", diffuseColor.r, diffuseColor.g, diffuseColor.b, 1);
            }
            else
            {
                Rpr.MaterialNodeSetInputF(reflectionNode, "color", specularColor.r, specularColor.g, specularColor.b, 1);
            }

            if (normalNode != IntPtr.Zero)
            {
                Rpr.MaterialNodeSetInputN(reflectionNode, "normal", normalNode);
            }

            Rpr.ObjectSetName(reflectionNode, "reflection");

            // final material node
            Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.BLEND, out ret);
            // The root blend puts the base layer in color0 and the reflection layer in color1. Its
            // weight is set after the Fresnel decision below.
            _shaders.Add(ret);
            Rpr.MaterialNodeSetInputN(ret, "color0", diffuseNode);
            // Refraction glass reflects through a second blend of a transparent node and the
            // reflection node, instead of using the reflection node directly.
            if (isGlassy && isGlass)
            {
                IntPtr glassTransparentNode;
                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.TRANSPARENT, out glassTransparentNode);

                IntPtr glassReflectionBlend;
                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.BLEND, out glassReflectionBlend);
                Rpr.MaterialNodeSetInputN(glassReflectionBlend, "color0", glassTransparentNode);
                Rpr.MaterialNodeSetInputN(glassReflectionBlend, "color1", reflectionNode);
                // Example: Reflection 0.01 gives a weight of 0.5, and anything at or above 0.02
                // gives 1.
                var transAmount = Maths.Clamp(matData.Reflection / 0.02f, 0, 1);
                Rpr.MaterialNodeSetInputF(glassReflectionBlend, "weight", transAmount, 0, 0, 0);
                _shaders.Add(glassTransparentNode);
                _shaders.Add(glassReflectionBlend);

                Rpr.MaterialNodeSetInputN(ret, "color1", glassReflectionBlend);
            }
            else
            {
                Rpr.MaterialNodeSetInputN(ret, "color1", reflectionNode);
            }

            // For metal whose specular exceeds its reflection, matData is replaced by
            // SetReflectionSpecular's result before the Fresnel weight is chosen.
            if (isMetal && matData.Specular > matData.Reflection)
            {
                matData = MaterialData.SetReflectionSpecular(matData);
            }

            // Refraction glass with transparency and an IOR of at least 1 gets an IOR-based
            // FRESNEL weight. Every other case gets FRESNEL_SCHLICK with the reflection value as
            // reflectance.
            if (matData.Reflection > Compare.Tolerance)
            {
                IntPtr fresnelNode = IntPtr.Zero;

                if ((matData.Transparency > Compare.Tolerance && matData.IndexOfRefraction >= 1) && isGlass)
                {
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.FRESNEL, out fresnelNode);
                    Rpr.MaterialNodeSetInputF(fresnelNode, "ior", matData.IndexOfRefraction, matData.IndexOfRefraction, matData.IndexOfRefraction, 1);
                }
                else
                {
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.FRESNEL_SCHLICK, out fresnelNode);
                    Rpr.MaterialNodeSetInputF(fresnelNode, "reflectance", matData.Reflection, matData.Reflection, matData.Reflection, 1);
                }

                _shaders.Add(fresnelNode);

                Rpr.MaterialNodeSetInputN(ret, "weight", fresnelNode);
            }
            else
            {
                // A zero weight makes the root show only color0, the base layer.
                Rpr.MaterialNodeSetInputF(ret, "weight", 0, 0, 0, 1);
            }

            // Emission multiplies the textured or plain diffuse color by emission times the
            // current multiplier, feeds that into an EMISSIVE node, and blends it over the
            // material built so far.
            if (matData.Emission > Compare.Tolerance)
            {
                IntPtr emissiveNode = IntPtr.Zero;

                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.EMISSIVE, out emissiveNode);
                _shaders.Add(emissiveNode);

                IntPtr emissiveColorNode = IntPtr.Zero;

                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.ARITHMETIC, out emissiveColorNode);
                _shaders.Add(emissiveColorNode);
                Rpr.MaterialNodeSetInputU(emissiveColorNode, "op", (uint)MaterialNodeOp.MUL);

                if (colorTexArith != IntPtr.Zero)
                {
                    Rpr.MaterialNodeSetInputN(emissiveColorNode, "color1", colorTexArith);
                }
                else
                {
                    Rpr.MaterialNodeSetInputF(emissiveColorNode, "color1", diffuseColor.r, diffuseColor.g, diffuseColor.b, 1);
                }

                // Example: Emission 2 with multiplier 1.5 writes 3,3,3 into color0.
                float emi = matData.Emission * _emissiveMultiplier;

                Rpr.MaterialNodeSetInputF(emissiveColorNode, "color0", emi, emi, emi, 1);

                Rpr.MaterialNodeSetInputN(emissiveNode, "color", emissiveColorNode);
                Rpr.ObjectSetName(emissiveNode, "emission");

                IntPtr blendEmissive = IntPtr.Zero;

                Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.BLEND, out blendEmissive);
                _shaders.Add(blendEmissive);
                Rpr.MaterialNodeSetInputN(blendEmissive, "color1", emissiveNode);
                Rpr.MaterialNodeSetInputN(blendEmissive, "color0", ret);
                ret = blendEmissive;

                // Registering the arithmetic node lets UpdateEmissiveShaders rewrite color0 later
                // without rebuilding the graph.
                _emissiveShaders.Add(new ShaderInfo { Shader = emissiveColorNode, Data = _data });
            }

            // Cut-out materials blend the material with a fully transparent node, and the color
            // texture (or, failing that, the W channel of the normal node) acts as the mask.
            if (isPlastic)
            {
                if (colorTex != IntPtr.Zero || normalNode != IntPtr.Zero)
                {
                    var weightNode = IntPtr.Zero;
                    if (colorTex != IntPtr.Zero)
                    {
                        weightNode = colorTex;
                    }
                    else if (normalNode != IntPtr.Zero)
                    {
                        Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.ARITHMETIC, out weightNode);
                        Rpr.MaterialNodeSetInputU(weightNode, "op", (uint)MaterialNodeOp.SELECT_W);
                        Rpr.MaterialNodeSetInputN(weightNode, "color0", normalNode);
                        _shaders.Add(weightNode);
                    }

                    if (weightNode == IntPtr.Zero)
                    {
                        return;
                    }

                    IntPtr transpNode = IntPtr.Zero;
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.TRANSPARENT, out transpNode);
                    Rpr.MaterialNodeSetInputF(transpNode, "color", 1, 1, 1, 1);
                    _shaders.Add(transpNode);

                    IntPtr blend = IntPtr.Zero;
                    Rpr.MaterialSystemCreateNode(_matsys, MaterialNodeType.BLEND, out blend);
                    _shaders.Add(blend);
                    // Chain link puts the transparent node in color1, so a high weight shows
                    // holes. The other cut-outs swap the inputs, so a high weight shows the
                    // material.
                    if (isChainLink)
                    {
                        Rpr.MaterialNodeSetInputN(blend, "color1", transpNode);
                        Rpr.MaterialNodeSetInputN(blend, "color0", ret);
                    }
                    else
                    {
                        Rpr.MaterialNodeSetInputN(blend, "color0", transpNode);
                        Rpr.MaterialNodeSetInputN(blend, "color1", ret);
                    }
                    Rpr.MaterialNodeSetInputN(blend, "weight", weightNode);
                    ret = blend;
                }
            }

            // The mesh is registered in its group, and the decal sequence built on top of the
            // final node becomes the mesh's material.
            var info = new ShaderInfo() { Id = _data.Id, Shader = ret, Data = _data };
            info.AddMesh(_mesh, _groupId, _meshGroups);
            var group = info.MeshGroups[_groupId];
            var sequence = GetDecalSequence(info.Shader, info, group, _mesh);
            _mesh.SetMaterial(sequence.Shader);

            var matName = matData.ShaderName;
            var matNameCount = 1;
            // Example: the third material named "Steel" ends up as "Steel_3".
            if (MatCounters.ContainsKey(matName))
            {
                MatCounters[matName]++;
                matNameCount = MatCounters[matName];
            }
            else
            {
                MatCounters.Add(matName, 1);
            }
            matName = matName + "_" + matNameCount;

            // The colon-joined description is set as the name of the decal stack's top node here.
            // UpdateDecalDescriptions later reuses it as the prefix when it appends decal JSON.
            info.Description = matName + "::::SW:" +
                matData.Diffuse.ToString() + ":" +
                diffuseColor.ToString() + ":" +
                matData.Specular.ToString() + ":" +
                matData.ReflectiveRoughness.ToString() + ":" +
                matData.BlurryReflection.ToString() + ":" +
                matData.Reflection.ToString() + ":" +
                matData.Transparency.ToString() + ":" +
                matData.IndexOfRefraction.ToString() + ":" +
                matData.Emission.ToString() + ":" +
                isMetal.ToString() + ":" +
                matData.ShaderName;

            Rpr.ObjectSetName(sequence.Shader, info.Description);
            CacheShader(info);
        }

        /// <summary>
        /// Updates the decal shaders, if there are any changes. If there are changes, it also updates all the materials that have that decal.
        /// </summary>
        /// <returns>True is anything has changed.</returns>
        public static bool UpdateDecalShaders(DecalsData decalsData)
        {
            // Stores the new decal data that every later sequence lookup reads, then rewires every
            // mesh of every cached shader. The flag reports whether any node or mesh material
            // changed.
            _decalsData = decalsData;
            _modified = false;

            foreach (var info in ShaderCache.Values)
            {
                UpdateDecals(info);
            }

            return _modified;
        }

        private static void UpdateDecals(ShaderInfo info)
        {
            foreach (var group in info.MeshGroups.Values)
            {
                UpdateGroupDecals(info.Shader, info, group);
            }
        }

        private static void UpdateGroupDecals(IntPtr inputShader, ShaderInfo info, MeshGroup group)
        {
            foreach (var mesh in group.Meshes)
            {
                // A newly created sequence is built inside GetDecalSequence, and the next call
                // rebuilds it with this mesh's transform. On that second pass each decal already
                // matches and returns its cached blend.
                var seq = GetDecalSequence(inputShader, info, group, mesh);
                UpdateDecalSequence(inputShader, seq, group.Id, mesh.Transform);
                // If the final shader has changed, apply it to the mesh by setting it every time, but set the changed flag if they were different.
                if (mesh.SetMaterial(seq.Shader))
                {
                    _modified = true;
                }
            }
        }

        /// <summary>
        /// Collects the indices of valid decals applied to this group and mesh, and returns the
        /// sequence cached on the shader under a key built from them. Example: group "G1" with
        /// decals 0 and 2 gives key "G10-2"; with no decals the key is just "G1", and the
        /// sequence's shader stays the input shader.
        /// </summary>
        private static DecalSequence GetDecalSequence(IntPtr inputShader, ShaderInfo info, MeshGroup group, RprShape mesh)
        {
            var indices = new List<int>();

            for (int i = 0; i < _decalsData.Decals.Count; ++i)
            {
                var data = _decalsData.Decals[i];
                if (data.IsValid && data.IsAppliedToFace(group.Id, mesh.Id))
                {
                    indices.Add(i);
                }
            }

            var key = group.Id + (indices.Count <= 0 ? "" : string.Join("-", indices));
            if (!info.DecalSequences.TryGetValue(key, out DecalSequence seq))
            {
                seq = new DecalSequence(key, indices);
                info.DecalSequences[key] = seq;
                // A new sequence is wired immediately so its Shader is usable by the caller.
                UpdateDecalSequence(inputShader, seq, group.Id, mesh.Transform); // Update shaders when entry is created
            }

            return seq;
        }

        /// <summary>
        /// Chains the sequence's decals in index order: each decal's output blend becomes the next
        /// one's input, so later decals sit on top of earlier ones. Example: base B with decals 3
        /// then 5 gives B → blend3 → blend5, and blend5 becomes sequence.Shader.
        /// </summary>
        private static void UpdateDecalSequence(IntPtr inputShader, DecalSequence sequence, string groupId, Matrix transform)
        {
            var shader = inputShader;
            var i = 0;
            foreach (var decalIndex in sequence.Indices)
            {
                var decalData = _decalsData.Decals[decalIndex];
                var mapping = decalData.GetTarget(groupId).GetMapping(decalData, transform);
                // Each position in the sequence has its own DecalShaders slot, fetched by the
                // running counter.
                var decalShaders = sequence.GetDecalShaders(i++);
                shader = UpdateDecal(shader, decalData, mapping, decalShaders);
            }

            if (sequence.Shader != shader)
            {
                sequence.Shader = shader;
                _modified = true;
            }
        }

        /// <summary>
        /// Rewires one decal's node group over the input shader and returns the node the next layer
        /// should read. When the decal cannot be built yet, it returns the input unchanged so the
        /// chain stays connected.
        /// </summary>
        private static IntPtr UpdateDecal(IntPtr input, DecalData data, DecalMapping mapping, DecalShaders shaders)
        {
            // If nothing changed, just use the same shader as before to avoid more changes
            if (data.RenderEquals(shaders.Data) && mapping.Equals(shaders.Mapping) && input == shaders.Input)
            {
                return shaders.BlendFinal;
            }
            _modified = true;

            // Emission is weighted by opacity, so Emissive 2 at opacity 0.5 gives 1.
            var emissive = (float)(data.Emissive * data.Opacity);
            var emissiveBefore = shaders.Data != null ? (float)(shaders.Data.Emissive * shaders.Data.Opacity) : 0;
            // The slot's nodes are rebuilt when emission is switched off or when the shader below
            // the decal changed, because the emissive and input blends are wired differently in
            // those cases.
            if ((emissive <= 0 && emissiveBefore > 0) || (shaders.Input != IntPtr.Zero && input != shaders.Input))
            {
                // Reinitialize if disabling or changing emissive (due to in or out blend)
                // Alternatively we could clear out blends in/out and only Detach/Attach (instead of destroy/create)
                shaders.Reinitialize(_matsys, _shaders);
            }

            string colorImage = data.FullColorImagePath;
            string maskImage = data.FullMaskImagePath;
            string bumpImage = data.FullBumpImagePath;
            bool hasColor = !string.IsNullOrEmpty(colorImage);
            bool hasMask = !string.IsNullOrEmpty(maskImage);
            bool hasBump = !string.IsNullOrEmpty(bumpImage);

            // Invalid when no image - just return input shader so we don't leave ourselves in bad state
            if (!hasColor)
            {
                // Nothing is recorded on this path, so the decal is retried on the next update.
                return input;
            }

            // Repeating decals tile; otherwise the color reads zero outside the image.
            var wrapMode = data.Repeat ? ImageWrapType.REPEAT : ImageWrapType.CLAMP_ZERO;
            var colorRead = _images.GetImage(colorImage, wrapMode);
            if (!colorRead.IsLoaded) // If image is not loaded yet - return
            {
                return input;
            }

            // Recorded only once the decal is built, so a skipped decal is tried again next pass.
            shaders.Data = data;
            shaders.Mapping = mapping;
            shaders.Input = input;

            // Runs only after the image is confirmed loaded, so the slot's nodes are created once
            // there is something to show.
            shaders.Initialize(_matsys, _shaders); // Initialize shaders if not initialized

            // Setup local textures
            Rpr.MaterialNodeSetInputImageData(shaders.ColorTexture, "data", colorRead.Ptr);
            if (hasMask)
            {
                // An inverted mask that does not repeat uses CLAMP_ONE outside the image, unlike
                // the CLAMP_ZERO used for the color.
                var maskWrapMode = data.Repeat ? ImageWrapType.REPEAT : (data.InvertMask ? ImageWrapType.CLAMP_ONE : ImageWrapType.CLAMP_ZERO);
                var maskRead = _images.GetImage(maskImage, maskWrapMode);
                if (maskRead != null && maskRead.IsLoaded)
                {
                    Rpr.MaterialNodeSetInputImageData(shaders.MaskTexture, "data", maskRead.Ptr);
                }
                else
                {
                    // A mask or bump that is not loaded yet is treated as absent for this pass.
                    // Its alpha or normal wiring falls back below.
                    hasMask = false;
                }
            }
            if (hasBump)
            {
                var bumpRead = _images.GetImage(bumpImage, ImageWrapType.REPEAT);
                if (bumpRead != null && bumpRead.IsLoaded)
                {
                    Rpr.MaterialNodeSetInputImageData(shaders.BumpTexture, "data", bumpRead.Ptr);
                }
                else
                {
                    hasBump = false;
                }
            }

            var position = mapping.Position;
            var normal = mapping.Normal;
            var tangent = mapping.Tangent;
            // The projection threshold is Depth times BaseSize, floored at 0.000001, so a zero
            // depth still gives a positive value.
            var threshold = (float)Math.Max(data.Depth * data.BaseSize, 0.000001);
            Rpr.MaterialNodeSetInputF(shaders.UvProject, "origin", position.X, position.Y, position.Z, 1);
            Rpr.MaterialNodeSetInputF(shaders.UvProject, "zaxis", normal.X, normal.Y, normal.Z, 0);
            Rpr.MaterialNodeSetInputF(shaders.UvProject, "xaxis", tangent.X, tangent.Y, tangent.Z, 0);
            Rpr.MaterialNodeSetInputF(shaders.UvProject, "threshold", threshold, threshold, threshold, 1);

            // Example: Width 0.1 at Scale 2 gives scaleX 5; mirroring flips it to -5.
            var scaleX = (float)(1 / (data.Width * data.Scale));
            var scaleY = (float)(1 / (data.Height * data.Scale));
            var opacity = (float)data.Opacity;
            var reflection = (float)data.Reflectivity;
            var roughness = (float)data.Roughness;
            var bumpScale = (float)data.BumpScale;

            // Flip x and y scale if mirrored
            if (data.MirrorX)
            {
                scaleX = -scaleX;
            }
            if (data.MirrorY)
            {
                scaleY = -scaleY;
            }

            // Example: scaleX 5 with zero offset gives offX -2, and scaleX -5 gives 3. A non-zero
            // mapping offset shifts the result by offset times scale.
            var offX = scaleX * -0.5f + 0.5f - (mapping.Offset.X * scaleX);
            var offY = scaleY * -0.5f + 0.5f - (mapping.Offset.Y * scaleY);
            Rpr.MaterialNodeSetInputF(shaders.UvScale, "color0", scaleX, scaleY, 1, 1);
            Rpr.MaterialNodeSetInputF(shaders.UvOffset, "color0", offX, offY, 0, 0);
            Rpr.MaterialNodeSetInputF(shaders.Opacity, "color0", opacity, opacity, opacity, 1);

            Rpr.MaterialNodeSetInputF(shaders.Reflection, "roughness", roughness, roughness, roughness, 1);
            Rpr.MaterialNodeSetInputF(shaders.Fresnel, "reflectance", reflection, reflection, reflection, 1);

            // The alpha comes from the mask's alpha or color channel, inverted or not. That single
            // alpha drives both the decal's opacity and its masked color; without a mask the color
            // image's own alpha does.
            if (hasMask)
            {
                if (data.UseMaskAlpha)
                {
                    if (data.InvertMask)
                    {
                        Rpr.MaterialNodeSetInputN(shaders.CombinedAlpha, "color1", shaders.InvertMaskAlpha);
                    }
                    else
                    {
                        Rpr.MaterialNodeSetInputN(shaders.CombinedAlpha, "color1", shaders.MaskAlpha);
                    }
                }
                else
                {
                    if (data.InvertMask)
                    {
                        Rpr.MaterialNodeSetInputN(shaders.CombinedAlpha, "color1", shaders.InvertMask);
                    }
                    else
                    {
                        Rpr.MaterialNodeSetInputN(shaders.CombinedAlpha, "color1", shaders.MaskColor);
                    }
                }

                Rpr.MaterialNodeSetInputN(shaders.Opacity, "color1", shaders.CombinedAlpha);
                Rpr.MaterialNodeSetInputN(shaders.MaskedColor, "color1", shaders.CombinedAlpha);
            }
            else
            {
                Rpr.MaterialNodeSetInputN(shaders.Opacity, "color1", shaders.ColorAlpha);
                Rpr.MaterialNodeSetInputN(shaders.MaskedColor, "color1", shaders.ColorAlpha);
            }

            // A normal-type bump uses the Normal node and other bumps use the Bump node; either
            // one feeds both the diffuse and reflection normals.
            if (hasBump)
            {
                if (data.BumpIsNormal)
                {
                    Rpr.MaterialNodeSetInputN(shaders.Normal, "color", shaders.BumpTexture);
                    Rpr.MaterialNodeSetInputF(shaders.Normal, "bumpscale", bumpScale, bumpScale, bumpScale, bumpScale);
                    Rpr.MaterialNodeSetInputN(shaders.Diffuse, "normal", shaders.Normal);
                    Rpr.MaterialNodeSetInputN(shaders.Reflection, "normal", shaders.Normal);
                }
                else
                {
                    Rpr.MaterialNodeSetInputN(shaders.Bump, "color", shaders.BumpTexture);
                    Rpr.MaterialNodeSetInputF(shaders.Bump, "bumpscale", bumpScale, bumpScale, bumpScale, bumpScale);
                    Rpr.MaterialNodeSetInputN(shaders.Diffuse, "normal", shaders.Bump);
                    Rpr.MaterialNodeSetInputN(shaders.Reflection, "normal", shaders.Bump);
                }
            }
            else
            {
                // Without a bump, the normal inputs are disconnected so a bump from an earlier
                // update does not persist.
                Rpr.MaterialNodeSetInputN(shaders.Diffuse, "normal", IntPtr.Zero);
                Rpr.MaterialNodeSetInputN(shaders.Reflection, "normal", IntPtr.Zero);
            }

            // The normal components of the material need updating as well

            // Diffuse part of shader
            IntPtr reflectInput;
            // Emissive decals route the diffuse part through the emissive blend. Its
            // EmissiveDecalShader is updated with the current multiplier.
            if (emissive > 0)
            {
                // Emissive
                GetEmissiveDecalShader(shaders.EmissiveColor, shaders.BlendEmissive, emissive).Update(emissive, _emissiveMultiplier);
                reflectInput = shaders.BlendEmissive;
            }
            else
            {
                reflectInput = shaders.Diffuse;
            }
            // The reflection blend always takes the diffuse or emissive part as color0, but it is
            // used as the decal's output only when reflectivity is above zero.
            Rpr.MaterialNodeSetInputN(shaders.BlendReflection, "color0", reflectInput);

            // Reflection part of shader
            var reflectOutput = reflection > 0 ? shaders.BlendReflection : reflectInput;

            // The blend between uv project / uvmap / input
            Rpr.MaterialNodeSetInputN(shaders.BlendFinal, "color0", input);
            // BlendFinal mixes the underlying material in color0 with the decal in color1,
            // weighted by the decal's opacity.
            Rpr.MaterialNodeSetInputN(shaders.BlendFinal, "color1", reflectOutput);
            Rpr.MaterialNodeSetInputN(shaders.BlendFinal, "weight", shaders.Opacity);

            // Update description
            shaders.Description.Name = data.Name;
            // The description mirrors the values written to the nodes, and UpdateDecalDescriptions
            // serializes it.
            shaders.Description.ColorImage = data.ColorImagePath;
            shaders.Description.MaskImage = data.MaskImagePath;
            shaders.Description.BumpImage = data.BumpImagePath;
            shaders.Description.UseMaskAlpha = data.UseMaskAlpha;
            shaders.Description.InvertMask = data.InvertMask;
            shaders.Description.BumpIsNormal = data.BumpIsNormal;
            shaders.Description.Repeat = data.Repeat;
            shaders.Description.ScaleX = scaleX;
            shaders.Description.ScaleY = scaleY;
            shaders.Description.OffsetX = offX;
            shaders.Description.OffsetY = offY;
            shaders.Description.OriginX = position.X;
            shaders.Description.OriginY = position.Y;
            shaders.Description.OriginZ = position.Z;
            shaders.Description.ZAxisX = normal.X;
            shaders.Description.ZAxisY = normal.Y;
            shaders.Description.ZAxisZ = normal.Z;
            shaders.Description.XAxisX = tangent.X;
            shaders.Description.XAxisY = tangent.Y;
            shaders.Description.XAxisZ = tangent.Z;
            shaders.Description.Threshold = threshold;
            shaders.Description.Opacity = opacity;
            shaders.Description.Reflectivity = reflection;
            shaders.Description.Roughness = roughness;
            // The emissive value is stored already multiplied, so it reflects the multiplier at
            // the time of this update.
            shaders.Description.Emissive = emissive * _emissiveMultiplier;
            shaders.Description.BumpScale = bumpScale;

            // This node becomes the input of the next decal in the sequence, or the sequence's
            // final shader.
            return shaders.BlendFinal;
        }
        /// <summary>
        /// Gets an <see cref="EmissiveDecalShader"/> that exists on the given color node.
        /// </summary>
        /// <param name="color">A node with the color to be made emissive.</param>
        /// <param name="blend">A node that blended with the non invalid regions of the decal.</param>
        /// <param name="emissive">The initial emissive value.</param>
        /// <returns>An <see cref="EmissiveDecalShader"/>.</returns>
        private static EmissiveDecalShader GetEmissiveDecalShader(IntPtr color, IntPtr blend, float emissive)
        {
            // The emissive value given here is used only when the wrapper is first created. Later
            // calls reuse the stored wrapper, and the caller updates it.
            if (!_emissiveDecalShaders.TryGetValue(color, out EmissiveDecalShader shader))
            {
                shader = new EmissiveDecalShader(color, blend, emissive);
                _emissiveDecalShaders.Add(color, shader);
            }
            return shader;
        }

        /// <summary>
        /// Renames each decal sequence's top node with the shader description followed by the JSON
        /// of its decals. Sequences without decals keep their current name.
        /// </summary>
        private static void UpdateDecalDescriptions(ShaderInfo info)
        {
            foreach (var seq in info.DecalSequences.Values)
            {
                var desc = new DecalDescriptions();
                string newName;

                foreach (var decal in seq.Decals)
                {
                    desc.AddDescription(decal.Description);
                }

                if (desc.Decals.Count > 0)
                {
                    newName = info.Description + ":" + desc.ToJson();
                    Rpr.ObjectSetName(seq.Shader, newName);
                }
            }
        }

        /// <summary>
        /// Replaces any entry with the same Id. The lock is re-entrant, so calling this from inside
        /// Init's lock on the same thread does not block.
        /// </summary>
        private void CacheShader(ShaderInfo info)
        {
            lock(ShaderCache)
            {
                ShaderCache[_data.Id] = info;
            }
        }

        /// <summary>
        /// Writes a color into a node's input, creating a node of the given type first when the
        /// pointer is zero. The node used is returned.
        /// </summary>
        private IntPtr SetColor(MaterialNodeType type, ColorData color, IntPtr shader, float? multiplier = null, string paramName = "color")
        {
            if (shader == IntPtr.Zero)
            {
                Rpr.MaterialSystemCreateNode(_matsys, type, out shader);
                _shaders.Add(shader);
            }

            // Example: color 0.5,0.2,0.1 with multiplier 2 writes 1,0.4,0.2 and alpha 1.
            if (multiplier.HasValue)
            {
                Rpr.MaterialNodeSetInputF(shader, paramName, color.r * multiplier.Value, color.g * multiplier.Value, color.b * multiplier.Value, 1);
            }
            else
            {
                Rpr.MaterialNodeSetInputF(shader, paramName, color.r, color.g, color.b, 1);
            }

            return shader;
        }

        /// <summary>
        /// Removes all cached shaders and emissive shader data. This should be called if any engine data is refreshed.
        /// </summary>
        public static void Reset()
        {
            // ImagePaths and MatCounters are not cleared here, so resolved paths and name counters
            // carry over across resets.
            _emissiveShaders.Clear();
            _emissiveDecalShaders.Clear();
            _meshGroups.Clear();
            ShaderCache.Clear();
        }

        /// <summary>
        /// Updates all emissive shaders by updating the color node.
        /// </summary>
        public static bool UpdateEmissiveShaders(float emissiveMultiplier)
        {
            // The multiplier is stored even when the method returns early, so nodes built later
            // use it.
            _emissiveMultiplier = emissiveMultiplier;

            if (_emissiveShaders.Count <= 0 && _emissiveDecalShaders.Count <= 0)
                return false;

            bool hasEmissive = false;
            foreach (var info in _emissiveShaders)
            {
                // The result is true when any material or decal has a positive emission; the nodes
                // are rewritten whether or not it is.
                hasEmissive |= info.Data.Emission > 0;
                float emi = info.Data.Emission * _emissiveMultiplier;
                Rpr.MaterialNodeSetInputF(info.Shader, "color0", emi, emi, emi, 1);
            }
            foreach (var shader in _emissiveDecalShaders.Values)
            {
                hasEmissive |= shader.Emissive > 0;
                shader.Update(emissiveMultiplier);
            }

            return hasEmissive;
        }

        /// <summary>
        /// Updates the description parameter for all decals.
        /// </summary>
        public static void UpdateDecalDescriptions()
        {
            foreach (var info in ShaderCache.Values)
            {
                UpdateDecalDescriptions(info);
            }
        }

        /// <summary>
        /// Updates the decal shaders that are associated with changes in group transforms.
        /// </summary>
        public static void UpdateDecalTransforms(string groupId)
        {
            // Only shaders that have meshes in the given group are rewired, using each mesh's
            // current transform.
            foreach (var info in ShaderCache.Values)
            {
                if (info.MeshGroups.TryGetValue(groupId, out MeshGroup group))
                {
                    UpdateGroupDecals(info.Shader, info, group);
                }
            }
        }
    }
}
