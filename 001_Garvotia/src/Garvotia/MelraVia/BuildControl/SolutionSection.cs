/*
 * Reads and writes the nested block layout of Visual Studio solution files, where a header line
 * "Type(Name) = Parameters" opens a block that "EndType" closes at the same indentation. The
 * enumerator constructor consumes a header, its body and its End line, recursing for Global and
 * Project blocks and storing the body of any other block as name/value pairs. Write emits the same
 * layout with tabs, so a parsed tree can be written back. Equals and AreEqual compare trees by
 * content, ignoring the order of sibling sections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvotia.MelraVia.BuildControl
{
    [DebuggerDisplay("{Type}(Name) = {Parameters}")]
    public class SolutionSection
    {
        public SolutionSection(string type, string name, string parameters)
        {
            Type = type;
            Name = name;
            Parameters = parameters;
            Values = new Dictionary<string, string>();
            SubSections = new List<SolutionSection>();
        }

        /// <summary>
        /// The caller must have moved the enumerator onto the header line; on return it points at
        /// the line after this section's End line, so a parent section can keep reading from the
        /// same enumerator.
        /// </summary>
        public SolutionSection(IEnumerator<string> lines)
        {
            // Parse a section from a line
            var match = s_headerPattern.Match(lines.Current);
            if (!match.Success)
                throw new Exception("Invalid solution format");

            // Example: "\tGlobalSection(SolutionConfigurationPlatforms) = preSolution" gives
            // indent "\t", type GlobalSection, name SolutionConfigurationPlatforms and parameters
            // preSolution, so only a line that is exactly "\tEndGlobalSection" ends the block;
            // another indent or trailing whitespace on it does not.
            var indent = match.Groups["indent"].Value;
            Type = match.Groups["type"].Value.TrimEnd();
            Name = match.Groups["name"].Value.TrimEnd();
            Parameters = match.Groups["parameters"].Value.TrimEnd();
            var endText = indent + @"End" + Type;
            lines.MoveNext();

            SubSections = new List<SolutionSection>();
            Values = new Dictionary<string, string>();

            // Hack for old VS2012 solutions
            bool parsesubsection = (Type == @"Global" || Type == @"Project");

            // If the input ends before the End line, lines.Current is null: a format error.
            while (lines.Current != endText)
            {
                if (lines.Current == null)
                    throw new Exception("Invalid solution format");
                // Inside Global and Project each body line must open a nested section, or the
                // recursive call throws; that call also moves the enumerator past the whole child.
                if (parsesubsection)
                {
                    // Add the next section
                    var subSection = new SolutionSection(lines);
                    SubSections.Add(subSection);
                }
                else
                {
                    // A line that does not match gives an empty name; a duplicate name is a
                    // format error.
                    match = s_valuePattern.Match(lines.Current);
                    // The value pattern skips leading whitespace, so "\t\tDebug|Any CPU =
                    // Debug|Any CPU" stores the key "Debug|Any CPU" with that same text as its
                    // value; only trailing whitespace is trimmed.
                    var name = match.Groups["name"].Value.TrimEnd();
                    var value = match.Groups["value"].Value.TrimEnd();
                    if (Values.ContainsKey(name))
                        throw new Exception("Invalid solution format");
                    Values.Add(name, value);
                    lines.MoveNext();
                }
            }
            lines.MoveNext();
        }

        public string Type { get; set; }
        public string Name { get; set; }
        public string Parameters { get; set; }
        public Dictionary<string, string> Values { get; set; }
        public List<SolutionSection> SubSections { get; set; }

        /// <summary>
        /// Writes the header at the given number of tabs, leaving out "(Name)" and " = Parameters"
        /// when they are empty, then each value line and each subsection one tab deeper, and
        /// finally the End line back at the header's depth; values come out in dictionary order,
        /// before the subsections.
        /// </summary>
        public void Write(TextWriter writer, int indent)
        {
            for (int idx = 0; idx < indent; idx++)
                writer.Write("\t");

            writer.Write(Type);

            if (!string.IsNullOrEmpty(Name))
            {
                writer.Write("(");
                writer.Write(Name);
                writer.Write(")");
            }

            if (!string.IsNullOrEmpty(Parameters))
            {
                writer.Write(" = ");
                writer.Write(Parameters);
            }
            writer.WriteLine();

            foreach (var pair in Values)
            {
                for (int idx = 0; idx < (indent + 1); idx++)
                    writer.Write("\t");
                writer.WriteLine("{0} = {1}", pair.Key, pair.Value);
            }

            foreach (var subsection in SubSections)
            {
                subsection.Write(writer, indent + 1);
            }

            for (int idx = 0; idx < indent; idx++)
                writer.Write("\t");

            writer.Write(@"End");
            writer.WriteLine(Type);
        }
        /// <summary>
        /// The lists match when their counts are equal and each section of list1 has a deep-equal
        /// partner in list2, found as the first one with the same Type, Name and Parameters, so
        /// position in the list does not matter.
        /// </summary>
        public static bool AreEqual(IList<SolutionSection> list1, IList<SolutionSection> list2)
        {
            // Check the subsections
            if (list1.Count() != list2.Count)
                return false;

            foreach (var subsection in list1)
            {
                // We want to match all sections in the other list that have
                // the same Type, Name, and Parameters.
                var other = list2.FirstOrDefault(s => s.Type == subsection.Type && s.Name == subsection.Name && s.Parameters == subsection.Parameters);
                if (other == null)
                    return false;

                if (!subsection.Equals(other))
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Compares the header fields, then the value dictionaries key by key regardless of order,
        /// then the subsections recursively through AreEqual.
        /// </summary>
        public override bool Equals(object obj)
        {
            var section = obj as SolutionSection;
            if (section == null)
                return false;

            if (this.Type != section.Type)
                return false;
            if (this.Name != section.Name)
                return false;
            if (this.Parameters != section.Parameters)
                return false;

            // Check the values
            if (Values.Count != section.Values.Count)
                return false;

            foreach (var item in Values)
            {
                string otherValue;
                if (!section.Values.TryGetValue(item.Key, out otherValue))
                    return false;
                if (item.Value != otherValue)
                    return false;
            }

            if (SubSections.Count != section.SubSections.Count)
                return false;

            if (!AreEqual(SubSections, section.SubSections))
                return false;

            return true;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Indentation and type are required; the parenthesised name and the "= parameters" tail
        /// are optional, and ExplicitCapture keeps only the named groups.
        /// </summary>
        static readonly Regex s_headerPattern = new Regex(@"^ (?<indent>\s*)  (?<type>\w+)  \s* (\(\s*(?<name>[^)]*)\s*\))? \s* (=\s*(?<parameters>.*)\s*)?", RegexOptions.IgnorePatternWhitespace | RegexOptions.ExplicitCapture);
        static readonly Regex s_valuePattern = new Regex(@"\s* (?<name>[^=]+)  \s*  =  \s*  (?<value>.+) $", RegexOptions.IgnorePatternWhitespace | RegexOptions.ExplicitCapture);
    }
}
