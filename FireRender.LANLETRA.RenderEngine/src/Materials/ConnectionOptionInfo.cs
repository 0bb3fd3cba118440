/*
 * Holds a pending link from one shader node's named input to another shader that is identified by
 * name, and resolves that link against a list of defined shaders. Resolution takes the handle of
 * the first ShaderInfo whose Name matches and wires it into the input. It returns false, leaving
 * the input untouched, when no entry matches or the matching entry has a zero handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using FireRender.LANLETRA.RenderEngine.Core;

namespace FireRender.LANLETRA.RenderEngine.Materials
{
    public class ConnectionOptionInfo
    {
        public IntPtr shader;									// ShaderInfo.Shader
        public string optionName;							// Name of parameter
        public XMLMaterialShaderOptionValue referencedNodeName;

        public ConnectionOptionInfo(IntPtr shader, string optionName, XMLMaterialShaderOptionValue referencedNodeName)
        {
            this.shader = shader;
            this.optionName = optionName;
            this.referencedNodeName = referencedNodeName;
        }

        public bool SetOptionOnShader(List<ShaderInfo> definedShaders)
        {
            return SetShaderInputNameOption(definedShaders, shader, optionName, referencedNodeName);
        }

        /// <summary>
        /// Only the first shader with a matching name is used, so when names are duplicated the
        /// earlier entry in definedShaders wins.
        /// </summary>
        public static bool SetShaderInputNameOption(List<ShaderInfo> definedShaders, IntPtr shader, string optionName, XMLMaterialShaderOptionValue referencedNodeName)
        {
            // Find another shader from material that has the name we're searching for
            IntPtr? referencedShader = definedShaders.FirstOrDefault(f => f.Name == referencedNodeName.ShaderName)?.Shader;
            // The null check covers "no entry matched", because FirstOrDefault returns null and ?.
            // carries it through. The zero check covers an entry that matched but holds no created
            // node.
            if (referencedShader != null && referencedShader != IntPtr.Zero)
            {
                Rpr.MaterialNodeSetInputN(shader, optionName, referencedShader.Value);
                return true;
            }

            return false;
        }
    }
}
