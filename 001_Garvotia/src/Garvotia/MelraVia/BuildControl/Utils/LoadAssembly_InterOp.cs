using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    /// <summary>
    /// Strong-name checks and re-signing, created in a separate AppDomain (see StrongNameUtil) so
    /// that the inspected assembly is not kept loaded by the caller.
    /// </summary>
    public class LoadAssembly_InterOp : MarshalByRefObject
    {
        const int ComImageFlagsStrongNameSigned = 0x08;

        /// <summary>
        /// Re-signs the assembly with the key pair through the strong name tool (sn -R).
        /// </summary>
        public bool ReSignAssembly(string assembly, string snk)
        {
            var sn = MSDevToolUtils.GetStrongNameUtilExe(new BuildControlArguments());
            if (string.IsNullOrEmpty(sn) || !File.Exists(assembly) || !File.Exists(snk))
                return false;

            var result = CommandLineProgramProcess.RunProgram(sn, Path.GetDirectoryName(assembly), string.Format("-q -R \"{0}\" \"{1}\"", assembly, snk), TimeSpan.FromMinutes(5), CancellationToken.None);
            return result.ExitCode == 0;
        }

        /// <summary>
        /// True when both files exist and the assembly could be inspected.
        /// </summary>
        public bool IsSigned(string assembly, string snk, out bool isDelaySigned, out bool isStronglyNamed, out bool isSignedWithKey)
        {
            isDelaySigned = false;
            isStronglyNamed = false;
            isSignedWithKey = false;
            if (!File.Exists(assembly) || !File.Exists(snk))
                return false;

            var publicKey = AssemblyName.GetAssemblyName(assembly).GetPublicKey();
            isStronglyNamed = publicKey != null && publicKey.Length > 0;
            if (!isStronglyNamed)
                return true;

            // Delay-signed: a public key without the strong-name-signed flag of the CLI header.
            isDelaySigned = (ReadCliFlags(assembly) & ComImageFlagsStrongNameSigned) == 0;

            byte[] keyBytes = File.ReadAllBytes(snk);
            byte[] keyPublicKey;
            try
            {
                keyPublicKey = new StrongNameKeyPair(keyBytes).PublicKey;
            }
            catch (Exception)
            {
                // A public key file holds the public key blob itself.
                keyPublicKey = keyBytes;
            }
            isSignedWithKey = keyPublicKey.SequenceEqual(publicKey);
            return true;
        }

        /// <summary>
        /// Reads the Flags field of the CLI header of a PE file.
        /// </summary>
        static int ReadCliFlags(string file)
        {
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                reader.BaseStream.Position = 0x3C;
                int peHeader = reader.ReadInt32();
                reader.BaseStream.Position = peHeader + 6;
                int sections = reader.ReadUInt16();
                reader.BaseStream.Position = peHeader + 20;
                int optionalHeaderSize = reader.ReadUInt16();
                int optionalHeader = peHeader + 24;
                reader.BaseStream.Position = optionalHeader;
                bool isPe32Plus = reader.ReadUInt16() == 0x20b;
                // The CLI header is data directory 14.
                reader.BaseStream.Position = optionalHeader + (isPe32Plus ? 112 : 96) + 14 * 8;
                int cliRva = reader.ReadInt32();

                for (int i = 0; i < sections; i++)
                {
                    reader.BaseStream.Position = optionalHeader + optionalHeaderSize + i * 40 + 8;
                    int virtualSize = reader.ReadInt32();
                    int virtualAddress = reader.ReadInt32();
                    reader.ReadInt32();
                    int rawData = reader.ReadInt32();
                    if (cliRva >= virtualAddress && cliRva < virtualAddress + virtualSize)
                    {
                        reader.BaseStream.Position = rawData + cliRva - virtualAddress + 16;
                        return reader.ReadInt32();
                    }
                }
                return 0;
            }
        }
    }
}
