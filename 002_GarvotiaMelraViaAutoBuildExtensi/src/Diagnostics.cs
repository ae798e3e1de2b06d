/*
 * Writes the extension's error and warning text. Errors go to the trace output and to the Visual
 * Studio activity log under one source name, while warnings go only to the activity log.
 */
using System;
using System.Diagnostics;
using System.Text;

using Microsoft.VisualStudio.Shell;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    internal static class Diagnostics
    {
        public const string LogSource = "BrineRex";

        public static void LogException(Exception ex)
        {
            LogException(null, ex);
        }

        /// <summary>
        /// Puts the optional message on its own line above the exception's ToString text, which
        /// includes the type, message and stack trace; a null message is simply left out.
        /// </summary>
        public static void LogException(string message, Exception ex)
        {
            var sb = new StringBuilder();
            if (message != null)
            {
                sb.AppendLine(message);
            }
            sb.AppendLine(ex.ToString());
            LogErrorMessage(sb.ToString());
        }

        public static void LogErrorMessage(string message)
        {
            Trace.WriteLine(message);
            ActivityLog.TryLogError(LogSource, message);
        }

        public static void LogWarningMessage(string message)
        {
            ActivityLog.TryLogWarning(LogSource, message);
        }
    }
}
