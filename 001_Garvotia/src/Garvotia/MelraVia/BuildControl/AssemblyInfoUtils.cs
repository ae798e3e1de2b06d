using System;
using System.Reflection;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// The identity and architecture of an assembly file.
    /// </summary>
    public class AssemblyInfo
    {
        public bool IsValid { get; set; }

        /// <summary>
        /// E.g. Foo, Version=1.2.3.4, Culture=neutral, PublicKeyToken=0123456789abcdef
        /// </summary>
        public string AssemblyFullName { get; set; }

        public ProcessorArchitecture AssemblyArchitecture { get; set; }
    }

    public static class AssemblyInfoUtils
    {
        /// <summary>
        /// Inspects the assembly through <see cref="LoadAssembly_DeploymentInterop"/> in a separate
        /// AppDomain, so the file is not kept loaded; IsValid is false when it is no managed assembly.
        /// </summary>
        public static AssemblyInfo GetAssemblyInfo(string path)
        {
            var info = new AssemblyInfo();
            AppDomain appDomain = AppDomain.CreateDomain("AssemblyInfo: " + Guid.NewGuid().ToString().ToUpper());
            try
            {
                var interop = (LoadAssembly_DeploymentInterop)appDomain.CreateInstanceAndUnwrap(typeof(LoadAssembly_DeploymentInterop).Assembly.FullName, typeof(LoadAssembly_DeploymentInterop).FullName);
                info.AssemblyFullName = interop.GetAssemblyInfo(path);
                ProcessorArchitecture architecture = ProcessorArchitecture.None;
                info.IsValid = info.AssemblyFullName != null &&
                    Enum.TryParse(interop.GetAssemblyArchitecture(path), out architecture);
                info.AssemblyArchitecture = architecture;
            }
            catch (Exception)
            {
                info.IsValid = false;
            }
            finally
            {
                AppDomain.Unload(appDomain);
            }
            return info;
        }
    }
}
