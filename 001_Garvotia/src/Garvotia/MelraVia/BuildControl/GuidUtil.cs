using System;
using System.Security.Cryptography;
using System.Text;

namespace Garvotia.MelraVia.BuildControl
{
    public static class GuidUtil
    {
        /// <summary>
        /// A Guid made from the MD5 hash of the text, so the same text gives the same Guid on every
        /// run.
        /// </summary>
        public static Guid StringToGUID(this string text)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
