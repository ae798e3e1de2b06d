/*
 * Collects build errors and warnings, normalizes their codes and messages, and writes or reads
 * them as semicolon-separated rows. AddWarning and AddError go through a private AddEntry that
 * strips surrounding quotes, splits a leading code from the message, and falls back to a regex or
 * the code "unknown". Every entry is stamped with the instance's subsystem, module and component
 * as they stand when it is added. ExportEntries and SaveToDisk write one row per entry in
 * insertion order, and LoadFromFile rebuilds an instance from such a file, accepting shorter row
 * layouts. BySeverity gives a numeric sort key with errors lowest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// One recorded diagnostic; ErrorStats fills it from its own context plus the caller's
    /// arguments.
    /// </summary>
    public class ErrorEntry
    {
        /// <summary>
        /// The step that raised the entry, one of <see cref="ErrorEntryStage"/>.
        /// </summary>
        public string Stage{ get; set; }

        /// <summary>
        /// Set to an ErrorEntryKind value by AddWarning and AddError; LoadFromFile takes whatever
        /// the row's first field holds.
        /// </summary>
        public string Kind{ get; set; }

        /// <summary>
        /// Component, Module and Subsystem are copied from the ErrorStats fields at the moment the
        /// entry is added.
        /// </summary>
        public string Component{ get; set; }

        public string Module{ get; set; }

        public string Subsystem{ get; set; }

        public string Project{ get; set; }

        public string Filename{ get; set; }

        public int Line{ get; set; }
        
        public int Column{ get; set; }

        /// <summary>
        /// Never empty for entries built by the private AddEntry, which falls back to "unknown".
        /// </summary>
        public string Code{ get; set; }

        public string Message{ get; set; }
    }

    public class ErrorStats
    {
        private static Regex s_warnCodeRegex;

        /// <summary>
        /// These defaults remain only on the LoadFromFile path, and only until a row supplies its
        /// own values.
        /// </summary>
        private string m_subSystem = "<unknown>";
        private string m_module = "<unknown>";
        private string m_component = "<unknown>";

        /// <summary>
        /// Kept in insertion order, which is also the export order.
        /// </summary>
        private readonly List<ErrorEntry> m_entries = new List<ErrorEntry>();

        /// <summary>
        /// Used only by LoadFromFile, which fills the context fields row by row.
        /// </summary>
        private ErrorStats()
        {
            
        }

        public ErrorStats(string subSystem, string module, string component)
        {
            m_subSystem = subSystem;
            m_module = module;
            m_component = component;
        }

        public void AddWarning(string stage, string project, string file, int line, int column, string warningCode, string message)
        {
            AddEntry(stage, ErrorEntryKind.Warning, project, file, line, column, warningCode, message);
        }

        /// <summary>
        /// Returns the live list, errors included, so changes made through it change this instance.
        /// </summary>
        public IList<ErrorEntry> Warnings => m_entries;

        /// <summary>
        /// All entries, errors as well as warnings, in the order they were added.
        /// </summary>
        public IEnumerable<ErrorEntry> GetWarnings() => m_entries;

        /// <summary>
        /// Counts errors as well as warnings.
        /// </summary>
        public int Count => m_entries.Count;

        public Dictionary<string, int> WarningsPerType
        {
            get
            {
                // Built fresh on each read. For codes CA1822, CA1822, unknown it yields CA1822 → 2
                // and unknown → 1. Codes must be non-null, since Dictionary rejects a null key.
                var perType = new Dictionary<string, int>();
                foreach (var entry in m_entries)
                {
                    if(perType.ContainsKey(entry.Code))
                    {
                        perType[entry.Code] = perType[entry.Code] + 1;
                    }
                    else
                    {
                        perType.Add(entry.Code, 1);
                    }
                }

                return perType;
            }
        }

        public void AddError(string stage, string project, string file, int line, int column, string warningCode, string message)
        {
            AddEntry(stage, ErrorEntryKind.Error, project, file, line, column, warningCode, message);
        }

        /// <summary>
        /// Adds an entry as it is, without the message and code clean-up of AddWarning and AddError.
        /// </summary>
        public void AddEntry(ErrorEntry entry)
        {
            m_entries.Add(entry);
        }

        /// <summary>
        /// Removes every entry of the given stage, so that stage can be recorded again.
        /// </summary>
        public void RemoveEntriesFromStage(string stage)
        {
            m_entries.RemoveAll(e => e.Stage == stage);
        }

        private void AddEntry(string stage, string kind, string project, string file, int line, int column, string warningCode, string message)
        {
            // A null message compares as false here, so null, empty and one-character messages
            // skip the clean-up.
            if (message?.Length > 1)
            {
                // Fix sonar quoting
                if (message.First() == message.Last() && message.First() == '"')
                {
                    // A two-character message of just two quotes becomes empty.
                    message = message.Substring(1, message.Length - 2);
                }

                if (string.IsNullOrWhiteSpace(warningCode))
                {
                    // The colon must not be the first character. For example, the quoted text
                    // "CA1822: Mark members as static" ends with code CA1822 and message "Mark
                    // members as static".
                    int codePos = message.IndexOf(":", StringComparison.Ordinal);
                    // "CA1000: text" becomes code "CA1000" and message "text": the message is what
                    // follows the colon, trimmed.
                    if (codePos > 0 && message.StartsWith("CA"))
                    {
                        warningCode = message.Substring(0, codePos).Trim();
                        message = message.Substring(codePos + 1).Trim();
                    }
                }
            }

            // Reached when the caller gave no code and the message did not start with CA followed
            // by a colon.
            if (string.IsNullOrWhiteSpace(warningCode))
            {
                if (!ExtractWarningCodeFromMessage(ref message, out warningCode))
                    warningCode = "unknown";
            }

            var entry = new ErrorEntry
            {
                Stage = stage,
                Kind = kind,
                Component = m_component,
                Subsystem = m_subSystem,
                Module = m_module,
                Project = project,
                Filename = file,
                Line = line,
                Column = column,
                Code = warningCode,
                Message = message
            };

            m_entries.Add(entry);
        }

        private static bool ExtractWarningCodeFromMessage(ref string message, out string warningCode)
        {
            warningCode = null;

            // Created on first use and then shared by every instance.
            if (s_warnCodeRegex == null)
            {
                // The first two characters must each be A or C, so CS codes never match. The match
                // may start anywhere in the message, and any text before it is dropped. Because
                // '.' stops at a line break, only the rest of that line is kept as the message.
                s_warnCodeRegex = new Regex(@"([AC]{2}[0-9]{1,4})\s*\:\s*(.*)", RegexOptions.Compiled);
            }

            // A null message has no code.
            var match = s_warnCodeRegex.Match(message ?? string.Empty);
            if (!match.Success)
                return false;

            // Reached only on a match; on failure the message is left unchanged.
            warningCode = match.Groups[1].Value;
            message = match.Groups[2].Value;
            return true;
        }

        public void SaveToDisk(string filename)
        {
            // Only the read-only flag is cleared; the StreamWriter then overwrites the whole file.
            TryClearReadOnly(filename);

            using (var stream = new StreamWriter(filename))
            {
                // LoadFromFile's reader ends rows at '\r' only.
                stream.NewLine = "\r\n";
                ExportEntries(stream, true);
            }
        }

        private void TryClearReadOnly(string filename)
        {
            // Failures below are swallowed. If the flag stays set, opening the writer in
            // SaveToDisk fails instead.
            if (!File.Exists(filename))
                return;

            try
            {
                var attributes = File.GetAttributes(filename);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    attributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(filename, attributes);
                }
            }
            catch
            {
            }
        }

        public void ExportEntries(TextWriter writer, bool includeHeaders = false)
        {
            if (includeHeaders)
            {
                // These eleven columns match the 11-field layout that LoadFromFile reads.
                writer.WriteLine("Type;Stage;Subsystem;Module;Component;Project;File;Line;Column;Code;Message");
            }

            foreach (var entry in m_entries)
            {
                // Only the message is quoted and passed through Escape; the other fields are
                // written as they are.
                writer.WriteLine(
                    "{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};\"{10}\"",
                     entry.Kind, entry.Stage, entry.Subsystem, entry.Module, entry.Component, entry.Project, entry.Filename, entry.Line, entry.Column, entry.Code, Escape(entry.Message));
            }
        }

        string Escape(string s)
        {
            if (s == null)
                return string.Empty;

            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // Dropping line breaks keeps each entry on one row. For example, He said "hi"; ok
                // becomes He said ""hi"" ok.
                if (c == '\n' || c == ';' || c == '\r')
                    continue;

                if (c == '"')
                    sb.Append('"');

                sb.Append(c);
            }

            return sb.ToString();
        }

        public static ErrorStats LoadFromFile(FileInfo logFile)
        {
            // Each row sets the shared context fields before AddEntry stamps them onto the entry.
            // A 9-field row therefore inherits the previous row's values, and the loaded instance
            // keeps the last row's values for any later additions.
            var stats = new ErrorStats();
            using (var reader = new StreamReader(logFile.FullName))
            {
                var csv = new SuperSimpleCsvReader(reader);
                var items = csv.ReadLine(); // skip header
                while ((items = csv.ReadLine()) != null)
                {
                    // Short rows are skipped without notice.
                    if (items.Count < 8)
                        continue;
                    int i = 0;
                    var kind = items[i++];
                    // Only 11-field rows carry the stage; older rows read as Unknown.
                    var stage = items.Count == 11 ? items[i++] : ErrorEntryStage.Unknown;
                    // Rows with 8 fields carry only a component, while 10- and 11-field rows carry
                    // subsystem, module and component. Rows of 9 or more than 11 fields read
                    // project from the second field onward, so the later fields shift.
                    if (items.Count == 8)
                        stats.m_component = items[i++];
                    else if (items.Count == 10 || items.Count == 11)
                    {
                        stats.m_subSystem = items[i++];
                        stats.m_module = items[i++];
                        stats.m_component = items[i++];
                    }

                    var project = items[i++];
                    var file = items[i++];
                    // Convert.ToInt32 throws on a non-numeric line or column, which aborts the
                    // whole load.
                    var lineNum = Convert.ToInt32(items[i++]);
                    var column = Convert.ToInt32(items[i++]);
                    var code = items[i++];
                    // The reader drops the surrounding quotes written by ExportEntries and turns
                    // doubled quotes back into single ones.
                    var message = items[i];
                    // Loaded rows go through the same clean-up as new ones. An empty stored code
                    // is therefore derived again from the message, or becomes "unknown".
                    stats.AddEntry(stage, kind, project, file, lineNum, column, code, message);
                }
            }

            return stats;
        }

        public static int BySeverity(ErrorEntry entry)
        {
            // Lower values sort as more severe: errors start at 0, warnings at 100000, and any
            // other kind at 200000.
            int recordClass = 0;
            switch (entry.Kind)
            {
                case ErrorEntryKind.Error:
                    recordClass = 0; break;
                case ErrorEntryKind.Warning:
                    recordClass = 100000; break;
                default:
                    recordClass = 200000; break;
            }

            // For example, error CS1591 scores 50000 + 1591 = 51591, and warning CA1822 scores
            // 100000 + 60000 + 1822 = 161822.
            if (entry.Code.StartsWith("CS157") || entry.Code.StartsWith("CS159"))
            {
                recordClass += 50000;
            }
            else if (entry.Code.StartsWith("CA"))
            {
                recordClass += 60000;
            }


            // Requires a non-null code of at least two characters. For "unknown" the remainder
            // "known" does not parse, so nothing is added.
            if (int.TryParse(entry.Code.Substring(2), out int serial))
            {
                recordClass += serial;
            }
            return recordClass;
        }
    }
}
