using System;
using System.Collections.Generic;
using System.IO;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Common base of everything read from the product tree: the root, subsystems, modules,
    /// components and their projects.
    /// </summary>
    public abstract class BuildControlUnit
    {
        string m_name;
        bool m_isNameSet;

        /// <summary>
        /// The source folder of the product (the folder of the root file).
        /// </summary>
        public string BasePath { get; set; }

        /// <summary>
        /// The path of this unit relative to <see cref="BasePath"/>.
        /// </summary>
        public string LocalPath { get; set; }

        /// <summary>
        /// The full path of the file this unit was read from.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The name of the unit; when not set, the last folder of <see cref="LocalPath"/>.
        /// </summary>
        public string Name
        {
            get { return m_isNameSet ? m_name : Path.GetFileName((LocalPath ?? "").TrimEnd('\\', '/').Replace('\\', Path.DirectorySeparatorChar)); }
            set { m_name = value; m_isNameSet = true; }
        }

        public string ErrorReason { get; set; }

        public bool LoadedCorrectly { get; set; }

        public bool HasErrors => !string.IsNullOrEmpty(ErrorReason);

        /// <summary>
        /// The folder above <see cref="BasePath"/> whose name ends with "SDK", e.g. C:\Kits\FooSDK for
        /// C:\Kits\FooSDK\src; null when there is none.
        /// </summary>
        public string SDKPath
        {
            get
            {
                var path = BasePath?.TrimEnd('\\', '/');
                while (!string.IsNullOrEmpty(path) && !Path.GetFileName(path).EndsWith("SDK", StringComparison.InvariantCultureIgnoreCase))
                    path = Path.GetDirectoryName(path);
                return string.IsNullOrEmpty(path) ? null : path;
            }
        }

        /// <summary>
        /// The name of the SDK folder without "SDK", e.g. Foo for C:\Kits\FooSDK.
        /// </summary>
        public string ProductName
        {
            get
            {
                var sdk = Path.GetFileName(SDKPath ?? "");
                return sdk.Length < 3 ? null : sdk.Substring(0, sdk.Length - "SDK".Length);
            }
        }

        /// <summary>
        /// The install target of the product, the sibling of the SDK folder named after the product,
        /// e.g. C:\Kits\Foo for C:\Kits\FooSDK.
        /// </summary>
        public string ProductPath => SDKPath == null ? null : Path.Combine(Path.GetDirectoryName(SDKPath), ProductName);

        public abstract IEnumerable<ComponentFile> GetComponents();

        /// <summary>
        /// Gives each component below this unit its index in the build order.
        /// </summary>
        public virtual void SetComponentIndexes(ref int runningIndex)
        {
        }
    }
}
