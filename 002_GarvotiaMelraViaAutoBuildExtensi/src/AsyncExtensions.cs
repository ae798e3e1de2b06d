/*
 * Lets a task run without being awaited: Watch awaits it in an async void method and logs any
 * exception it throws, tagged with the calling member and line.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    static class AsyncExtensions
    {
        public static async void Watch(this Task t, [CallerMemberName] string caller = null, [CallerLineNumber] int lineNo = 0)
        {
            try
            {
                await t.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Diagnostics.LogException($"Exception in Watch() coming from {caller}: line {lineNo}", ex);
            }
        }
    }
}
