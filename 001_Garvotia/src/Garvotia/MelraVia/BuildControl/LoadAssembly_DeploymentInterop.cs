using System;
using System.Reflection;
using System.IO;


namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Derives from MarshalByRefObject so an instance created in another AppDomain is called
    /// through a proxy, and the inspected assemblies load into that domain rather than the
    /// caller's.
    /// </summary>
    public class LoadAssembly_DeploymentInterop : MarshalByRefObject
    {
        public LoadAssembly_DeploymentInterop()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Every new instance adds one more handler to the domain's AssemblyResolve event, so
            // creating several instances in one domain registers duplicates.
            currentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolve);
        }

        [ThreadStatic]
        private static bool s_resolving;

        public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Resolves dependencies by display name with a normal load, which can execute-load
            // them into the current domain. A load that fails raises the event again: that
            // nested call finds nothing, so the failure ends as an ordinary load error.
            if (s_resolving)
                return null;
            s_resolving = true;
            try
            {
                return Assembly.Load(args.Name);
            }
            finally
            {
                s_resolving = false;
            }
        }

        /// <summary>
        /// Gets Information such as PublicKeyToken, Culture, Version etc about the Process (.exe file)
        /// </summary>
        /// <param variable="strAssemblyPath">string nd it holds full path to the .exe(with name)</param>
        /// <returns> string tht holds the information of the .exe file</returns>
        public String GetAssemblyInfo(String strAssemblyPath)
        {
            try
            {
                // Instruct the CLR to Load the Assembly and fetch its details but do not execute the file
                Assembly objAssembly = Assembly.ReflectionOnlyLoadFrom(strAssemblyPath);
                return objAssembly.FullName;
            }
            catch (BadImageFormatException)
            {
                // A file that is not a managed assembly yields null rather than an error.
                return null;
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Gets the Machine arch that is required to run the application
        /// </summary>
        /// <param variable="strAssemblyPath">The string to the .exe file(with its full path and name)</param>
        /// <returns>The processor architecture name (such as X86, Amd64 or MSIL) the application targets</returns>
        public string GetAssemblyArchitecture(String strAssemblyPath)
        {
            try
            {
                // Instruct the CLR to Load the Assebmly and fetch its details but do not execute the file
                Assembly objAssembly = Assembly.ReflectionOnlyLoadFrom(strAssemblyPath);
                ProcessorArchitecture procArch = objAssembly.GetName().ProcessorArchitecture;
                return procArch.ToString();
            }
            catch (BadImageFormatException)
            {
                return null;
            }
            catch (FileLoadException)
            {
                // Architecture lookup also maps load failures, such as an assembly already loaded
                // from another path, to null.
                return null;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }
}
