using Microsoft.VisualStudio.Setup.Configuration;
using Microsoft.Win32;
using System.Resources;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Xml.Serialization;
using XMLinq = System.Xml.Linq;
