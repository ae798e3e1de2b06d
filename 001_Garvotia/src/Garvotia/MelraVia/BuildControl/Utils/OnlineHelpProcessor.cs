using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    class OnlineHelpProcessor
    {
        const string ChecksumPrefix = "<!--GarvotiaMdChecksumStart";
        const string ChecksumSuffix = "GarvotiaMdChecksumEnd-->";
        static readonly Crc32 s_crc32 = new Crc32();

        static bool IncludeFile(string file)
        {
            // File types to include
            string[] types = { ".png", ".md", ".jpg", ".mp4" };

            // The extension
            string ext = Path.GetExtension(file);

            // Can't include without extension
            if (ext == null)
                return false;

            // Include if match
            return types.Contains(ext, StringComparer.OrdinalIgnoreCase);
        }
        public static bool GenerateCopyInstructions(FileInstruction fileInstruction, string baseSourceDir)
        {
            var source = Path.Combine(baseSourceDir, fileInstruction.Source);
            foreach (var file in Directory.EnumerateFiles(source, "*.*", SearchOption.AllDirectories))
            {
                if (!IncludeFile(file))
                    continue;

                // Path of the file relative to the base source directory, used as the copy source.
                var relativeSource = file.Substring(baseSourceDir.Length).TrimStart('/', '\\');

                // Skip the path to the source folder
                var path = file.Substring(source.Length).TrimStart('/', '\\');

                // Make the relative path
                var target = Path.Combine(fileInstruction.Target, "en-US", "baseline", path);

                // Add the copy instruction
                fileInstruction.AddCopyInstruction(relativeSource, target);
            }

            return true;
        }

        public static bool UpdateFlareInputFiles(ComponentFile cf, string sourceDir, string flareDir, Action<string> deleteTargetFn, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (!Directory.Exists(sourceDir))
            {
                reporter.ReportError("[{0}] Cannot update flare files. Source directory {1} doesn't exist", cf.LocalPath, sourceDir);
                return false;
            }

            if (!Directory.Exists(flareDir))
            {
                reporter.ReportError("[{0}] Cannot update flare files. Flare documentation directory {1} doesn't exist", cf.LocalPath, flareDir);
                return false;
            }

            // Iterate over the output files
            foreach (var mdFile in Directory.EnumerateFiles(sourceDir, "*.md", SearchOption.AllDirectories))
            {
                // Load file
                var ok = MDFileParser.LoadFile(mdFile, out Dictionary<string, string> headers, out string err);

                // Handle parsing error
                if (!ok)
                {
                    reporter.ReportError("[{0}] Error parsing file '{1}', error: {2}", cf.LocalPath, mdFile, err);
                    // One unparsable markdown file stops the whole run and leaves later files
                    // unprocessed.
                    return false;
                }

                // Get flare path. If there is no flare-path header, skip the rest
                if (headers.TryGetValue("FlarePath", out string flarePath))
                {
                    // The target flare file
                    var flareFile = Path.Combine(flareDir, flarePath);

                    // Generate the flare document
                    var markdown = File.ReadAllText(mdFile);

                    // Stays 0 when no flare file exists, so the up-to-date test below also
                    // requires the file to exist.
                    uint existingChecksum = 0;

                    // If the output flare files has been manually modified, skip it, the checksum doesn't match
                    if (File.Exists(flareFile))
                    {
                        var htmlContent = File.ReadAllText(flareFile);

                        // A file with no checksum trailer, a trailer that is not a number, or text
                        // that no longer hashes to the stored value counts as hand-edited and is
                        // never overwritten.
                        if (!CheckChecksum(htmlContent, out existingChecksum))
                        {
                            reporter.ReportWarning("[{0}] Skipping update of flare file {1} (from markdown file {2}) because the checksum doesn't match. Most likely it has been edited by hand since last time. Delete the destination file to enable remove this warning", cf.LocalPath, flareFile, Path.GetFileName(mdFile));
                            continue;
                        }
                    }

                    // The checksum covers the wrapped html only, not the trailer appended after
                    // it, so it can be compared directly with the one recomputed from an existing
                    // file.
                    var content = ConvertToFlare(markdown, out uint checksum);

                    // Check if we need to write (to avoid updating the timestamp)
                    if (File.Exists(flareFile) && checksum == existingChecksum)
                    {
                        if (args.IsVerbose)
                        {
                            reporter.Report("[{0}] Flare content already up-to-date '{1}'\n", cf.LocalPath, flareFile);
                        }
                        continue;
                    }

                    deleteTargetFn(flareFile);

                    // Write the flare file
                    File.WriteAllText(flareFile, content, Encoding.UTF8);

                    if (args.IsVerbose)
                    {
                        reporter.Report("[{0}] Flare content updated '{1}'\n", cf.LocalPath, flareFile);
                    }
                }
            }

            return true;
        }
        private static string ConvertToFlare(string mdText, out uint checksum)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<html>");
            sb.AppendLine(mdText);
            sb.AppendLine("</html>");
            checksum = CalculateChecksum(sb.ToString());
            // The trailer is written with a space on each side of the number; CheckChecksum strips
            // trailing whitespace before the suffix but relies on uint.TryParse accepting the
            // space around the number.
            sb.AppendFormat("{0} {1} {2}", ChecksumPrefix, checksum, ChecksumSuffix);
            return sb.ToString();
        }

        private static uint CalculateChecksum(string text)
        {
            return s_crc32.ComputeChecksum(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Checks if the generated flare file has a generated checksum. This only works if it is has been
        /// generated with this code. If we have done modifications by hand, the checksum it won't match. This
        /// is to avoid lose changes
        /// </summary>
        private static bool CheckChecksum(string flareText, out uint chkSum)
        {
            chkSum = 0;

            // Checksum is not included
            var prefixIndex = flareText.IndexOf(ChecksumPrefix, StringComparison.Ordinal);
            if (prefixIndex == -1) 
                return false;

            // Extract check
            var chkText = flareText.Substring(prefixIndex + ChecksumPrefix.Length).TrimEnd();

            if (!chkText.EndsWith(ChecksumSuffix))
                return false;

            // Remove end comment
            chkText = chkText.Substring(0, chkText.Length - ChecksumSuffix.Length);

            // Convert to value
            if (!uint.TryParse(chkText, out uint storedChecksum))
                return false;

            // Original text
            var text = flareText.Substring(0, prefixIndex);

            chkSum = CalculateChecksum(text);

            // Return equals
            return storedChecksum == chkSum;
        }

        /// <summary>
        /// Checks if the file is a Markdown file
        /// </summary>
        public static bool IsMarkdownFile(string fileName)
        {
            // Case-sensitive, so ".MD" is not treated as markdown, unlike IncludeFile.
            return string.Equals(Path.GetExtension(fileName), ".md");
        }
    }
}
