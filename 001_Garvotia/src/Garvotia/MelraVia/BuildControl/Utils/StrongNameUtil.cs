/*
 * Detects delay-signed assemblies and re-signs them with a strong-name key, running each check and
 * each signing inside a temporary AppDomain through a LoadAssembly_InterOp instance created there.
 * A fixed LocalMachine registry key supplies the product name and key folder that build the
 * default key path, and the reference-assembly folder that AssemblyResolve searches in those
 * domains. ReSignAssemblyIfDelaySignedWithKey is the entry point: it settles the key path, asks
 * IsSigned for the flags, then calls ReSignAssembly. Each temporary domain is unloaded after its
 * single interop call, whether that call returns or throws.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Security.Policy;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    internal class StrongNameUtil : IInterop
    {
        /// <summary>
        /// Shared by all instances and filled at most once per process. While the registry lookup
        /// fails it stays null, so every call without a key path retries the lookup.
        /// </summary>
        private static string DefaultPrivateKeyPath;
        private const string RegReferenceAssemblyKey = @"Software\DRAVEVIO\DRAVEVIO NM Studio\Current Product Details";
        private const string RegReferenceAssemblyVariable = "Reference Assembly Path";

        /// <inheritdoc />
        public bool ReSignAssemblyIfDelaySignedWithKey(string strAssemblyPath, string strPrivateKeyPath)
        {
            try
            {
                // No private key path specified, assume local key one is to be used
                if (String.IsNullOrEmpty(strPrivateKeyPath))
                {
                    if (DefaultPrivateKeyPath == null)
                    {
                        // The product name is read from "bzName" first, and from "Name" only when
                        // that is absent.
                        var name = ReadRegkey(RegReferenceAssemblyKey, "bzName");

                        // Checking if bzName is null 
                        if (name == null)
                        {
                            name = ReadRegkey(RegReferenceAssemblyKey, "Name");
                        }

                        if (name != null)
                        {
                            var productPath = ReadRegkey(RegReferenceAssemblyKey, "Public Key Path");
                            if (productPath != null)
                            {
                                // For example, Public Key Path "D:\Kit" and name "Alpha" give
                                // D:\Kit\src\Alpha\Product\Definition Files\KeyPair.snk; nothing
                                // here checks that the file exists.
                                DefaultPrivateKeyPath = Path.Combine(productPath, "src", name, "Product\\Definition Files\\KeyPair.snk");
                            }
                        }


                        // Abort if still null
                        if (DefaultPrivateKeyPath == null)
                        {
                            // Without a key path the assembly is never inspected, so false also
                            // covers this case.
                            return false;
                        }
                    }

                    // Assign default
                    strPrivateKeyPath = DefaultPrivateKeyPath;
                }

                // Determine whether the assembly is delay signed or not
                var isDelaySigned = false;
                var isStronglyNamed = false;
                var isSignedWithKey = false;
                // Only the out flags are used. IsSigned resets them to false and turns every error
                // into false, so a failed check leads to no re-signing.
                this.IsSigned(strAssemblyPath, strPrivateKeyPath, out isDelaySigned, out isStronglyNamed, out isSignedWithKey);
                // Re-signing needs both flags; any other combination falls through to false.
                if (isDelaySigned && isSignedWithKey)
                {
                    return this.ReSignAssembly(strAssemblyPath, strPrivateKeyPath);
                }
            }
            catch (Exception)
            {
                throw;
            }

            //no need to take any action
            return false;
        }

        private bool ProductTargetPath(string strRefAssemblyPath)
        {
            this.WriteAssemblyReference(strRefAssemblyPath);
            return true;
        }

        /// <summary>
        /// Null when the key or value is missing, which AssemblyResolve treats as having no
        /// reference folder.
        /// </summary>
        public static string ReadAssemblyReference()
        {
            return ReadRegkey(RegReferenceAssemblyKey, RegReferenceAssemblyVariable);
        }

        public bool WriteAssemblyReference(string strValue)
        {
            return WriteRegkey(RegReferenceAssemblyKey, RegReferenceAssemblyVariable, strValue);
        }

        public static String ReadRegkey(String subKey, String keyVar)
        {
            //key LocalMachine
            RegistryKey rkLocalMachine = Registry.LocalMachine;
            //OpenSubKey
            RegistryKey rkSoftware = rkLocalMachine.OpenSubKey(subKey);

            // OpenSubKey opens the key read-only and returns null for a missing key.
            if (rkSoftware == null)
            {
                //open failed with given subKey
                return null;
            }
            try
            {
                // A missing value makes GetValue return null and ToString throw, and the catch
                // turns that into null; any other value comes back as its ToString text.
                var valReturn = rkSoftware.GetValue(keyVar);
                return valReturn.ToString();
            }
            catch
            {
                return null;
            }
            finally
            {
                rkSoftware.Dispose();
            }
        }

        public bool WriteRegkey(string subKey, string keyVar, object Value)
        {
            try
            {
                //key LocalMachine
                RegistryKey rkLocalMachine = Registry.LocalMachine;
                //CreateSubKey
                using (RegistryKey rkSoftware = rkLocalMachine.CreateSubKey(subKey))
                {
                    // CreateSubKey opens the key or creates it with any missing parents; no write
                    // access to LocalMachine, like any other error, is reported only as false.
                    rkSoftware.SetValue(keyVar, Value);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static System.Reflection.Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var attrb = args.Name.Split(',');
            if (attrb == null || attrb.Length == 0)
                return null;

            var refDir = ReadAssemblyReference();
            // Dependencies are loaded from the registry's reference assembly folder as <name>.dll.
            // Without the registry value or the file, null leaves the name unresolved here.
            var refPath = refDir + "\\" + attrb[0] + ".dll";
            if (refDir == null || !File.Exists(refPath))
                return null;
            return System.Reflection.Assembly.LoadFrom(refPath);
        }

        /// <summary>
        /// Re-sign assemblies.
        /// </summary>
        /// <param name="strAssemblyPath">Path of the assembly to be signed</param>
        /// <param name="strPrivateKeyPath">Path of the strong name key</param>
        /// <returns>true - if successfully signed, otherwise false</returns>
        public bool ReSignAssembly(string strAssemblyPath, string strPrivateKeyPath)
        {
            try
            {
                // Create the evidence we intend to present to the AppDomain.
                string strName = "InterOp: " + System.Guid.NewGuid().ToString().ToUpper();

                Evidence objEvidence = null;

                // Null evidence makes the new domain use the current domain's evidence, and the
                // GUID makes each domain name unique.
                AppDomain appDomain = AppDomain.CreateDomain(strName, objEvidence);
                if (appDomain == null)
                    throw new System.ApplicationException("Unable to create AppDomain for assembly ");

                // Registered before the interop object is created, so dependencies loaded in that
                // domain can be found in the reference folder.
                appDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolve);

                // Construct and initialize interop for remoting.
                LoadAssembly_InterOp loadAssembly_InterOp = (LoadAssembly_InterOp)appDomain.CreateInstanceAndUnwrap(System.Reflection.Assembly.GetAssembly(typeof(Garvotia.MelraVia.BuildControl.Utils.LoadAssembly_InterOp)).FullName, typeof(Garvotia.MelraVia.BuildControl.Utils.LoadAssembly_InterOp).FullName);
                bool bAssemblySigned;
                try
                {
                    bAssemblySigned = loadAssembly_InterOp.ReSignAssembly(strAssemblyPath, strPrivateKeyPath);
                }
                catch
                {
                    // A failure inside the interop call unloads the domain and becomes false;
                    // errors while creating the domain or the instance are rethrown to the caller.
                    AppDomain.Unload(appDomain);
                    return false;
                }
                // Unload the AppDomain.
                AppDomain.Unload(appDomain);

                return bAssemblySigned;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Unlike ReSignAssembly, every exception here ends in false, including a failure to create
        /// the domain; the flags are reset to false before any work starts.
        /// </summary>
        public bool IsSigned(string strAsmFile, string strPrivateKeyPath, out bool isDelaySigned, out bool isStronglyNamed, out bool isSignedWithKey)
        {
            isDelaySigned = false;
            isStronglyNamed = false;
            isSignedWithKey = false;
            try
            {
                string strName = "InterOp: " + System.Guid.NewGuid().ToString().ToUpper();

                Evidence objEvidence = null;

                AppDomain appDomain = AppDomain.CreateDomain(strName, objEvidence);
                if (appDomain == null)
                    throw new System.ApplicationException("Unable to create AppDomain for assembly cache install ");

                appDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolve);

                LoadAssembly_InterOp loadAssembly_InterOp = (LoadAssembly_InterOp)appDomain.CreateInstanceAndUnwrap(System.Reflection.Assembly.GetAssembly(typeof(Garvotia.MelraVia.BuildControl.Utils.LoadAssembly_InterOp)).FullName, typeof(Garvotia.MelraVia.BuildControl.Utils.LoadAssembly_InterOp).FullName);

                Boolean bSigned;
                try
                {
                    bSigned = loadAssembly_InterOp.IsSigned(strAsmFile, strPrivateKeyPath, out isDelaySigned, out isStronglyNamed, out isSignedWithKey);
                }
                catch
                {
                    AppDomain.Unload(appDomain);
                    return false;
                }
                // Unload the AppDomain.
                AppDomain.Unload(appDomain);

                return bSigned;
            }
            catch
            {
                return false;
            }
        }
    }
}
