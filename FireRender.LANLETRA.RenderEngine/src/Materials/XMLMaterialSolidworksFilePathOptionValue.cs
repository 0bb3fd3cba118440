using System;
using System.Linq;
using System.IO;
using FireRender.LANLETRA.RenderEngine.XMLParser;
using FireRender.Types.Patterns;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class XMLMaterialSolidworksFilePathOptionValue
    {
        private string _swMaterialLocation;
        private XmlShaderOption _shaderOption;

        public string Value { get; set; }

        /// <summary>
        /// With a null or empty path, Value stays null and no search runs.
        /// </summary>
        public XMLMaterialSolidworksFilePathOptionValue(string shaderName, string path, string swMaterialLocation, XmlShaderOption option)
        {
            _swMaterialLocation = swMaterialLocation;
            _shaderOption = option;

            if (!string.IsNullOrEmpty(path))
            {
                Value = LocateShaderImageFile(shaderName, path);
            }
        }

        public XMLMaterialSolidworksFilePathOptionValue(string shaderName, string defaultValue, string overrideValue, string swMaterialLocation, XmlShaderOption option) :
            this(shaderName, overrideValue ?? defaultValue, swMaterialLocation, option) { }

        /// <summary>
        /// Search order is the SOLIDWORKS texture folder first, then the raw path, then the library
        /// material folder, then the library root, and finally the model's folder. The method
        /// returns null when nothing exists.
        /// </summary>
        private string LocateShaderImageFile(string shaderName, string originalPath)
        {
            // First, try to find the texture based on the .sldmat file for the material
            if (_shaderOption.SearchSw && _swMaterialLocation != null)
            {
                var swMaterialName = Path.GetFileNameWithoutExtension(_swMaterialLocation);
                // Bump lookups add the word "bump" to the name, so bump images score an extra
                // match.
                swMaterialName = _shaderOption.IsBump ? swMaterialName + " bump" : swMaterialName;
                // The path only splits when the material sits under "data\graphics\materials\".
                // The part after that folder is reused beneath "data\Images\textures\".
                var split = Path.GetDirectoryName(_swMaterialLocation).Split(new string[] { "data\\graphics\\materials\\" }, StringSplitOptions.None);
                if (split.Length > 1)
                {
                    // Try to look for a bitmap that contains as many words as are in the sldmat location
                    var searchPath = split[0] + "data\\Images\\textures\\" + split[1];
                    // Paths are kept relative to searchPath, so an image found in a subfolder keeps
                    // its folder when joined back onto searchPath. A missing folder has no images.
                    var allImages = Directory.Exists(searchPath)
                        ? Directory.EnumerateFiles(searchPath, "*", SearchOption.AllDirectories).Select(f => f.Substring(searchPath.Length + 1))
                        : Enumerable.Empty<string>();

                    var swComponents = swMaterialName.Split(' ');
                    var bestOptionNumMatches = 0;
                    var bestOption = originalPath;

                    // Pick the image whose name contains the most words of the material name
                    foreach (var path in allImages)
                    {
                        // For non-bump options, any file whose name contains "bump" is skipped.
                        if (_shaderOption.IsBump || !path.Contains("bump"))
                        {
                            var pathFileName = Path.GetFileNameWithoutExtension(path);
                            var matches = swComponents.Count(word => pathFileName.Contains(word));
                            if (matches > bestOptionNumMatches)
                            {
                                bestOption = path;
                                bestOptionNumMatches = matches;
                            }
                            // If this match has the same number of matches as the best option, but is shorter, go with it
                            else if (matches == bestOptionNumMatches && path.Length < bestOption.Length)
                            {
                                bestOption = path;
                            }
                        }
                    }

                    bestOption = searchPath + "\\" + bestOption;

                    // With zero matches, the texture search is dropped and the fallback paths are
                    // tried.
                    if (bestOptionNumMatches > 0)
                    {
                        return bestOption;
                    }
                }
            }


            // try the raw path as it is
            var filePath = originalPath;
            if (File.Exists(filePath))
            {
                return filePath;
            }

            // try the material library path
            filePath = Path.Combine(Singleton<Engine>.Instance.RPRMaterialLibraryMaterialsPath, shaderName, originalPath);
            if (File.Exists(filePath))
            {
                return filePath;
            }

            // try the material library root
            filePath = Path.Combine(Singleton<Engine>.Instance.RPRMaterialLibraryPath, originalPath);
            if (File.Exists(filePath))
            {
                return filePath;
            }

            // try as relative to the SW material path
            filePath = Path.Combine(Singleton<Engine>.Instance.Model?.SolidworksPath ?? "", originalPath);
            if (File.Exists(filePath))
            {
                return filePath;
            }

            return null;
        }
    }
}
