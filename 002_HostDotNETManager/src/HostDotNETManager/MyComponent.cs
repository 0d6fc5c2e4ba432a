/*
 * Holds one toolbox entry: its assembly name, type name, namespace, whether it comes from the GAC,
 * and its toolbox image. All of these are set once by the constructor and only read afterwards
 * through the getters.
 */
using System.Reflection;
using System.Drawing;
using System.Runtime.InteropServices;
 
namespace HostDotNETManager
{
    public class MyComponent
    {
        /// <summary>
        /// The MarshalAs U1 attribute makes fromGAC cross to native callers as a one-byte value.
        /// </summary>
        public MyComponent(AssemblyName assembly, string name, string namespace_, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]  bool fromGAC, Image toolboxImage)
        {
            this.assembly = assembly;
            this.name = name;
            this.namespace_ = namespace_;
            this.fromGAC = fromGAC;
            this.toolboxImage = toolboxImage;
        }
        public AssemblyName GetAssemblyName()
        {
            return assembly;
        }
        public string GetName()
        {
            return name;
        }
        public string GetNamespace()
        {
            return namespace_;
        }
        public bool IsFromGAC()
        {
            return fromGAC;
        }
        public Image GetToolboxImage()
        {
            return toolboxImage;
        }
 
        private AssemblyName assembly;
        private string name;
        private string namespace_;
        private bool fromGAC;
        private Image toolboxImage;
 
    }
 
}
