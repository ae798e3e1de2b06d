using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    public static class ComUtils
    {
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void LoadTypeLibEx(string file, int regKind, out ITypeLib typeLib);

        const int RegKindNone = 2;

        /// <summary>
        /// The name of the type library held by a COM dll, e.g. FooLib; null when it has none or
        /// it cannot be read.
        /// </summary>
        public static string GetTypeLibName(string dll)
        {
            try
            {
                ITypeLib typeLib;
                LoadTypeLibEx(dll, RegKindNone, out typeLib);
                string name, docString, helpFile;
                int helpContext;
                typeLib.GetDocumentation(-1, out name, out docString, out helpContext, out helpFile);
                Marshal.ReleaseComObject(typeLib);
                return name;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
