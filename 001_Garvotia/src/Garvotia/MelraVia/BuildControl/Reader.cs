/*
 * Parses a line-oriented build-control text held in memory as one string, walking it with a single
 * forward-only cursor. Read loads the file and must run first. Each section reader then expects
 * its "Name:" header at the cursor, consumes the header and its content, and leaves the cursor at
 * the next header, so sections have to be read in the order the file lists them. Most failures
 * come back as a null or false result plus an error message rather than as exceptions. SkipBlanks,
 * shared by every reader, drops spaces, tabs, '#' comment lines and a leading "#!" marker, and the
 * last four readers split each section line into columns with ExtractToken to fill the instruction
 * classes declared at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// All methods read and advance the same two fields without locking, so calls on one instance
    /// must not overlap.
    /// </summary>
    internal class Reader
    {
       /// <summary>
       /// The whole file after Read, each line ending in "\r\n"; every position quoted in error
       /// messages is an index into this string.
       /// </summary>
       private string m_data;
       /// <summary>
       /// Cursor into m_data; apart from Read resetting it to 0, it only moves forward, and a
       /// reader that fails partway leaves it wherever the failure happened.
       /// </summary>
       private int m_pos;

       #region Public Methods

       /// <summary>
       /// The file is rebuilt line by line, every line ending in "\r\n" whatever the platform,
       /// which is why the parser treats '\r' as valid only when '\n' follows it. Returns null on
       /// success, or the exception message on failure.
       /// </summary>
       internal string Read(string fileName)
       {
          try
          {
              StringBuilder sb = new StringBuilder();
              foreach (string line in File.ReadLines(fileName))
              {
                  sb.Append(line).Append("\r\n");
              }

              // m_data and m_pos are replaced only after the whole file was read, so an exception
              // while reading keeps any earlier content and cursor.
              m_data = sb.ToString();
              m_pos = 0;

             return null;
          }
          catch (Exception ex)
          {
             return ex.Message;
          }
       }

       /// <summary>Read entry that is a single line following the format "zzzz: xxx"</summary>
       /// <returns>The xxx part</returns>
       public string ReadEntry(string entryName, out string errorReason, bool isMandatory = true)
       {
           // Blank and comment lines before the entry are consumed first, so the header may follow
           // empty lines.
           if (!Preamble(out errorReason))
               return null;

            // When the name does not match, CheckEntry leaves the cursor in place, so an absent
            // optional entry returns "" and the next reader starts at the same spot; if the name
            // matched but ':' is missing, the cursor has moved past the name.
            if (!CheckEntry(entryName, out errorReason))
                return isMandatory ? null : string.Empty;

            SkipBlanks();

            // Example: "Version:  1.2 \r\n" yields "1.2 ", with leading blanks skipped, trailing
            // ones kept, and the "\r\n" consumed so the cursor sits at the next line.
            return RestOfLine(out errorReason);
       }

       /// <summary>
       /// Reads a header line followed by continuation lines that each start with '+', joining
       /// their texts with "\n". Example: "Notes:\r\n+ one\r\n\r\n+two\r\nNext:" returns "
       /// one\ntwo": text after '+' keeps its leading blank, blank lines in between are skipped,
       /// and the first line not starting with '+' ends the entry with the cursor left at its
       /// start.
       /// </summary>
       public string ReadMultilineEntry(string entryName, out string errorReason, bool isMandatory = true)
       {
           if (!Preamble(out errorReason))
               return null;

            if (!CheckEntry(entryName, out errorReason))
                return isMandatory ? null : string.Empty;

            SkipBlanks();
            // Only blanks may follow the header on its own line; the value starts on the next
            // line.
            if (!TraverseEol(out errorReason))
                return null;

            string retVal = string.Empty;
            while (true)
            {
                SkipBlanks();

                string nextLine;
                if (NextChar('\r', out nextLine))
                {
                    if (!NextChar('\n', out nextLine))
                    {
                        errorReason = string.Format("Found character \\r not followed by character \\n at position {0}.", m_pos);
                        return null;
                    }
                }
                else if (!NextChar('+', out nextLine))
                    return retVal;
                else
                {
                    string restOfLine = RestOfLine(out errorReason);
                    // A '+' with nothing after it also ends the entry; RestOfLine has already
                    // consumed that line's break.
                    if (restOfLine.Length == 0)
                        return retVal;

                    if (retVal.Length > 0)
                    {
                        retVal += "\n";
                    }

                    retVal += restOfLine;
                }
            }
       }

       /// <summary>
       /// Optional section: a missing "ManualDependencies:" header gives an empty list with no
       /// error, while a bad dependency line gives null. Each line's first word must parse as a
       /// Guid; anything after it on the line is ignored.
       /// </summary>
       public IList<Guid> ReadManualDependencies(out string errorReason)
       {
          errorReason = string.Empty;
          List<Guid> retVal = new List<Guid>();

          string subError;
          if (!Preamble(out subError))
              return retVal;

          SkipBlanks();
          if (NextChar('#', out subError))
              NextChar('!', out subError);

          // The failure message stays in subError, so an absent section is not reported to the
          // caller.
          if (!CheckEntry("ManualDependencies", out subError))
          {
              return retVal;
          }

          // we expect that we are in the first character of line following the name of the section
          if (!TraverseEol(out errorReason))
             return null;

          while (!AtEnd())
          {
              SkipBlanks();

              if (NextChar('#', out subError))
                  NextChar('!', out subError);

              // Stops at the next "Name:" header without consuming it, leaving the cursor there
              // for the following reader.
              if (IsNewEntry())
                  break;

                  // We found a dependency
                  string[] words = RestOfLine(out errorReason).Trim().Split(new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                  // The split keeps at most two parts, so "{guid} Some name" gives the guid plus
                  // one remainder that is never used; a blank line gives no words and is skipped,
                  // its break already consumed by RestOfLine.
                  if (words.Count() == 0)
                  {
                      // This is an empty line, simple ignore it
                  }
                  else
                  {
                      string strGuid = words[0];
                      Guid guid;
                      if (!Guid.TryParse(strGuid, out guid))
                      {
                          // m_pos now points past the offending line, not at the Guid itself.
                          errorReason = string.Format("Text \"{0}\" at position {1} is not a valid Guid.", strGuid, m_pos);
                          return null;
                      }

                      retVal.Add(guid);
                  }
          }

          return retVal;
      }

       /// <summary>
       /// Reads the mandatory "Files:" section, one FileInstruction per nonblank line, until the
       /// next header or the end of data; allowNoInstruction is passed to ReadFileLine and decides
       /// whether a line may hold only a source.
       /// </summary>
       public IList<FileInstruction> ReadFileInstructions(bool allowNoInstruction, out string errorReason)
       {
           if (!Preamble(out errorReason))
               return null;

            if (!CheckEntry("Files", out errorReason))
                return null;

            if (!TraverseEol(out errorReason))
                return null;

            SkipBlanks();
            List<FileInstruction> retVal = new List<FileInstruction>();
            while (!AtEnd())
            {
                SkipBlanks();
                if (IsNewEntry())
                    break;

                FileInstruction fi;
                if (!ReadFileLine(allowNoInstruction, out fi, out errorReason))
                    return null;
                // Blank lines come back as success with a null instruction and are dropped.
                if (fi != null)
                {
                    retVal.Add(fi);
                }
            }

            return retVal;
       }

       #endregion

       #region Private Methods

       /// <summary>
       /// Envelop the common tasks run at the beginning of all Read operations
       /// </summary>
       /// <param name="errorReason"></param>
       /// <returns></returns>
       private bool Preamble(out string errorReason)
       {
           // First ignore all empty lines (This is to make sure we can work with this file until it is saved
           // again with the new build... because it will be truncated at the first empty line.
           while (true)
           {
               // Each pass consumes blanks, a '#' comment line, or one empty line; the loop ends
               // on the first character that is none of these, which is where the entry name must
               // start.
               SkipBlanks();
               string nextLine;
               if (NextChar('\r', out nextLine))
               {
                   if (!NextChar('\n', out nextLine))
                   {
                       errorReason = string.Format("Found character \\r not followed by character \\n at position {0}.", m_pos);
                       return false;
                   }
               }
               else if (!NextChar('\n', out nextLine))
                   break;
           }
           errorReason = string.Empty;
           return true;
       }

       /// <summary>
       /// This only looks ahead and never moves m_pos. A line that starts with letters or digits
       /// followed by ':' is treated as the next section header, which ends the current list; a
       /// ':' followed by a path separator starts a path with a drive letter instead.
       /// </summary>
       private bool IsNewEntry()
       {
           // any xxx: in the beginning of the line
           int pos = m_pos;
           // Example: "Files:" stops at ':' and is a header; "C:\dir" is not, because '\' follows
           // the ':'; "Some name:" is not, because the space stops the scan. An empty run also
           // counts, so a line starting with ':' is a header.
           while (pos < m_data.Length && char.IsLetterOrDigit(m_data[pos]))
               ++pos;

           return (pos < m_data.Length) && (m_data[pos] == ':') &&
               !(pos + 1 < m_data.Length && (m_data[pos + 1] == '\\' || m_data[pos + 1] == '/'));
       }

       /// <summary>
       /// Unlike the entry readers this does not call Preamble, so the cursor must already be on
       /// the header, as it is when a previous list loop stopped at IsNewEntry. Each nonblank line
       /// yields one path from ReadLineEntry; an absent optional section gives an empty list and
       /// leaves the cursor unchanged.
       /// </summary>
       public IList<string> ReadList(string header, out string errorReason, bool isMandatory = true)
       {
            if (!CheckEntry(header, out errorReason))
                return isMandatory ? null : new List<string>();

            // we expect that we are in the first character of line following the name of the section
            if (!TraverseEol(out errorReason))
               return null;

            // the section content is a list of paths.
            SkipBlanks();
            List<string> retVal = new List<string>();
            // Leading blanks and comment lines are skipped before each test, so a following header
            // is found even after a comment line.
            while (!AtEnd())
            {
                SkipBlanks();
                if (IsNewEntry())
                    break;

                string toAdd;
               if (!ReadLineEntry(out toAdd, out errorReason))
                  return null;

               // ReadLineEntry reports a blank line as success with a null entry, which is
               // filtered out here.
               if (!string.IsNullOrWhiteSpace(toAdd))
               {
                  retVal.Add(toAdd);
               }
            }

            return retVal;
       }

       /// <summary>
       /// Same framing as ReadList, but each line is returned whole after its leading blanks, so
       /// items may contain spaces and several columns, and trailing blanks stay. The instruction
       /// readers further down call this with isMandatory false.
       /// </summary>
       public IList<string> ReadLines(string header, out string errorReason, bool isMandatory = true)
       {
           if (!CheckEntry(header, out errorReason))
               return isMandatory ? null : new List<string>();

           // we expect that we are in the first character of line following the name of the section
           if (!TraverseEol(out errorReason))
               return null;

           // the section content is a list of paths.
           SkipBlanks();
           List<string> retVal = new List<string>();
           while (!AtEnd())
           {
               SkipBlanks();
               string toAdd, nextLine;
               // This only catches a bare '\n'; a "\r\n" blank line falls through, RestOfLine
               // returns "" and consumes it, and the empty string is dropped below.
               if (NextChar('\n', out nextLine))
               {
                   continue;
               }
               if (IsNewEntry())
                   break;

               toAdd = RestOfLine(out errorReason);

               if (!string.IsNullOrWhiteSpace(toAdd))
               {
                   retVal.Add(toAdd);
               }
           }

           return retVal;
       }

       /// <summary>
       /// Reads one list item: a blank line gives a null entry, a quoted item gives the text
       /// between the quotes so it may hold spaces, and an unquoted item ends at the line break or
       /// the first space or tab. After an item ended by a quote or a blank, only blanks may remain
       /// before the line break, otherwise TraverseEol fails. Example: "bin\app.dll\r\n" gives
       /// "bin\app.dll" and "'My Dir'\r\n" gives "My Dir".
       /// </summary>
       private bool ReadLineEntry(out string entry, out string errorReason)
       {
          errorReason = string.Empty;
          entry = null;

          SkipBlanks();
          int start;

          string nextLine;
          // An optional '\r' is consumed before testing for '\n', so both "\r\n" and '\n' count as
          // an empty line.
          NextChar('\r', out nextLine);
          if (NextChar('\n', out nextLine))
              return true;

            if (NextChar('\'', out nextLine))
            {
                // It is inside a quote. Wait for the next quote and return the content
                start = m_pos;
                while (!AtEnd())
                {
                    // The closing quote must be on the same line; meeting a '\n' first ends with
                    // false.
                    if (NextChar('\n', out errorReason))
                        return false;

                    if (NextChar('\'', out nextLine))
                    {
                        // The cursor is already past the closing quote, hence the -1 that leaves
                        // it out of the entry.
                        entry = m_data.Substring(start, m_pos - start - 1);
                        if (!TraverseEol(out errorReason))
                            return false;
                        return true;
                    }
                    ++m_pos;
                }
            }
            else
            {
                // collect chars until end of line or end of file.
                start = m_pos;
                while (!AtEnd())
                {
                    if (NextChar('\r', out nextLine))
                    {
                        if (!NextChar('\n', out nextLine))
                        {
                            errorReason = string.Format("Found character \\r not followed by character \\n at position {0}.", m_pos);
                            return false;
                        }
                        // The -2 drops the "\r\n" just consumed.
                        entry = m_data.Substring(start, m_pos - start - 2);
                        return true;
                    }
                    if (NextChar(' ', out nextLine) || NextChar('\t', out nextLine))
                    {
                        entry = m_data.Substring(start, m_pos - start - 1);
                        if (!TraverseEol(out errorReason))
                            return false;
                        return true;
                    }

                    ++m_pos;
                }
            }

            // Reached when the data ends before a line break or a closing quote; the text from
            // start to the end becomes the entry.
            entry = m_data.Substring(start, m_pos - start);
            return true;
       }

        public bool AtEnd()
        {
           return m_pos >= m_data.Length;
        }

       /// <summary>
       /// Parses "source instruction [target]" into a FileInstruction. Example: "bin\a.dll copy
       /// 'Program Files\App'\r\n" gives Source "bin\a.dll", Instruction "copy" and Target "Program
       /// Files\App"; "a.dll copy\r\n" gives Target "". A blank line returns true with a null
       /// instruction.
       /// </summary>
       private bool ReadFileLine(bool allowNoInstruction, out FileInstruction fileInstruction, out string errorReason)
       {
          errorReason = string.Empty;
          fileInstruction = null;

          SkipBlanks();
          if (AtEnd())
              return true;

          string nextLine;
          NextChar('\r', out nextLine);
          if (NextChar('\n', out nextLine))
              return true;

          fileInstruction = new FileInstruction();
          int start;
          // A quoted source may contain spaces and ends at the closing quote; an unquoted one ends
          // at the first space or tab.
          if (NextChar('\'', out nextLine))
          {
              // It is inside a quote. Wait for the next quote and return the content
              start = m_pos;
              while (!AtEnd())
              {
                  if (NextChar('\n', out errorReason))
                      return false;

                  if (NextChar('\'', out nextLine))
                  {
                      fileInstruction.Source = m_data.Substring(start, m_pos - start - 1);
                      break;
                  }
                  ++m_pos;
              }
          }
          else
          {
              // collect chars until end of line or end of file.
              start = m_pos;
              while (!AtEnd())
              {
                  // Example: "a.dll\r\n" steps over the '\r' and arrives at '\n' here; with
                  // allowNoInstruction the Source becomes "a.dll" and Instruction and Target stay
                  // null.
                  if (NextChar('\n', out errorReason))
                  {
                      // A source alone on its line is a whole entry where no instruction is needed.
                      if (!allowNoInstruction)
                          return false;
                      fileInstruction.Source = m_data.Substring(start, m_pos - start - 1).TrimEnd('\r');
                      return true;
                  }

                  if (NextChar(' ', out nextLine) || NextChar('\t', out nextLine))
                  {
                      fileInstruction.Source = m_data.Substring(start, m_pos - start - 1);
                      break;
                  }

                  ++m_pos;
              }
          }

          SkipBlanks();
          // When this returns true, Instruction and Target are left null.
          if (AtEnd())
          {
              // This is valid only if we don't already got all the information
              if (allowNoInstruction)
                 return true;

              errorReason = string.Format("No instructions found at position {0}", m_pos);
              return false;
          }

          // Get the instructions (enclosing token)
          start = m_pos;
          while (!AtEnd())
          {
              // When the instruction is the last token on its line, Target becomes ""; the -2 or
              // -1 keeps the "\r\n" or '\n' out of the instruction.
              if (NextChar('\r', out nextLine))
              {
                  if (!NextChar('\n', out nextLine))
                  {
                      errorReason = string.Format("Found character \\r not followed by character \\n at position {0}.", m_pos);
                      return false;
                  }
                  fileInstruction.Instruction = m_data.Substring(start, m_pos - start - 2);
                  fileInstruction.Target = string.Empty;
                  return true;
              }

              if (NextChar('\n', out nextLine))
              {
                  fileInstruction.Instruction = m_data.Substring(start, m_pos - start - 1);
                  fileInstruction.Target = string.Empty;
                  return true;
              }

              if (NextChar(' ', out nextLine) || NextChar('\t', out nextLine))
              {
                  fileInstruction.Instruction = m_data.Substring(start, m_pos - start - 1);
                  break;
              }

              ++m_pos;
          }

          // If we reached the end of the file, then the instruction was the last token. End of processing	
          if (AtEnd())
          {
              fileInstruction.Instruction = m_data.Substring(start, m_pos - start - 1);
              return true;
          }
          
          SkipBlanks();
          // Trim removes blanks and single and double quotes from both ends only, so quotes inside
          // the target stay.
          fileInstruction.Target = RestOfLine(out errorReason).Trim(new char[] {' ', '\t', '\'', '"'});

          return true;
       }

       /// <summary>
       /// Matches entryName case-sensitively at the cursor and then requires ':' right after it,
       /// with no blanks between. Example: cursor on "Files:\r\n" with entryName "Files" ends with
       /// the cursor on the '\r'.
       /// </summary>
       private bool CheckEntry(string entryName, out string errorReason)
       {
          // The name plus one character for the ':' must still fit in the remaining data.
          if (m_data.Length - m_pos < entryName.Length + 1)
          {
              errorReason = string.Format("Not enough space remaining in file at position {0} for \"{1}\" to exist.", m_pos, entryName);
             return false;
          }

          if (string.CompareOrdinal(entryName, 0, m_data, m_pos, entryName.Length) != 0)
          {
               errorReason = string.Format("Expected \"{0}\" at position {1}.", entryName, m_pos);
             return false;
          }

          m_pos += entryName.Length;

          return NextChar(':', out errorReason);
       }

       /// <summary>
       /// Ends the current line: blanks may precede the break, '\r' is optional and '\n' is
       /// required.
       /// </summary>
       private bool TraverseEol(out string errorReason)
       {
          SkipBlanks();
          string nextLine;
          NextChar('\r', out nextLine);
          if (!NextChar('\n', out nextLine))
          {
             errorReason = string.Format("Found character \\r not followed by character \\n at position {0}.", m_pos);
             return false;
          }

          errorReason = string.Empty;
          return true;
       }

       /// <summary>
       /// Consumes ch only when it is the character at the cursor; otherwise the cursor stays and
       /// the message names the expected and found characters with their codes, or EOF, as in
       /// "Expected character ':'(58) ... Found '='(61) instead.". Most callers use it as a
       /// test-and-consume and ignore the message.
       /// </summary>
       private bool NextChar(char ch, out string errorReason)
       {
          if (m_pos < m_data.Length && m_data[m_pos] == ch)
          {
             ++m_pos;
             errorReason = string.Empty;
             return true;
          }

            string nextCh = m_pos < m_data.Length ? string.Format("'{0}'({1})", m_data[m_pos].ToString(), (int)m_data[m_pos]) : "EOF";

          errorReason = string.Format("Expected character '{0}'({1}) at file position {2}. Found {3} instead.", ch.ToString(), (int)ch, m_pos, nextCh);
          return false;
       }

       /// <summary>
       /// Returns the text up to the next '\r' or '\n', without the break, and moves the cursor
       /// past "\r\n" or a bare '\n'; at the end of data it returns what is left. Example:
       /// "abc\r\nxyz" returns "abc" with the cursor on 'x'.
       /// </summary>
       private string RestOfLine(out string errorReason)
       {
          int retValPos = m_pos;
          while (!AtEnd() && (m_data[m_pos] != '\r' && m_data[m_pos] != '\n'))
          {
              ++m_pos;
          }

          string retVal = m_data.Substring(retValPos, m_pos - retValPos);

          // now check if we found a \r instead of a \n
          errorReason = string.Empty;
          if (AtEnd())
              return retVal;

          // A '\r' must be followed by '\n'; otherwise null is returned with the cursor already
          // past the '\r'.
          if (m_data[m_pos] == '\r')
          {
              ++m_pos;
              string next;
              if (!NextChar('\n', out next))
              {
                  errorReason = string.Format("Found character \\r not followed by character \\n at position {0}.", m_pos);
                  return null;
              }
          }

          return retVal;
       }

       /// <summary>
       /// Advances over spaces and tabs and returns at the first other character. A "#!" pair is
       /// stepped over so the text after it is parsed as ordinary content, while any other '#'
       /// starts a comment that runs to and includes the '\n'. Example: "  # note\r\nFiles:" and
       /// "#!Files:" both leave the cursor on 'F'.
       /// </summary>
       private void SkipBlanks()
       {
          while (m_pos < m_data.Length)
          {
              if (m_data[m_pos] == '#')
              {
                  if (m_pos < m_data.Length - 1 && m_data[m_pos + 1] == '!')
                      m_pos += 2;
              }

              if (m_data[m_pos] != ' ' &&
                  m_data[m_pos] != '\t')
              {
                  if (m_data[m_pos] == '#')
                  {
                      while (!AtEnd())
                      {
                          if (m_data[m_pos] == '\n')
                              break;
                          ++m_pos;
                      }

                      if (AtEnd()) 
                          return;
                  }
                  else
                     return;
              }

              // Reached for a space, a tab, or the '\n' that ends a comment line.
              ++m_pos;
          }
       }

       #endregion

      /// <summary>
      /// Reads the optional "ShortCuts:" section, each line holding five columns: name,
      /// destination, command, arguments and working folder. A line with fewer columns makes the
      /// whole call return null, while an exception on one line is reported, stored in errorReason
      /// and that line skipped, so a list can come back together with a non-empty errorReason.
      /// </summary>
      public IList<ShortcutInstruction> ReadShortcuts(ComponentFile cf, IBuildControlReporter reporter, out string errorReason)
       {
           try
           {
               var retVal = new List<ShortcutInstruction>();
               // If ReadLines returns null, the foreach throws and the outer catch turns that into
               // a null result.
               foreach (var line in ReadLines("ShortCuts", out errorReason, false))
               {
                   if (string.IsNullOrWhiteSpace(line))
                       continue;

                   try
                   {
                       var instruction = new ShortcutInstruction();
                       string token;
                       int pos = 0;

                       if (!ExtractToken(line, ref pos, out token, out errorReason))
                           return null;
                       instruction.Name = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason))
                           return null;
                       instruction.Destination = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason))
                           return null;
                       instruction.Command = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason))
                           return null;
                       instruction.Arguments = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason))
                           return null;
                       instruction.WorkingFolder = token;

                       retVal.Add(instruction);
                   }
                   catch (Exception ex)
                   {
                       errorReason = string.Format("[{0}] Failed to read shortcut from line {1} ({2})", cf.Name, line, ex.Message);
                       reporter.ReportError("[{0}] Failed to read shortcut from line {1} ({2})", cf.Name, line, ex.Message);
                   }
               }

               return retVal;
           }
           catch (Exception ex)
           {
               errorReason = string.Format("[{0}] Failed to read shortcut ({1})", cf.Name, ex.Message);
               return null;
           }
       }

       /// <summary>
       /// Columns are name, location, root, value and type. With only four columns the fourth is
       /// taken as the type and the value is "": "K Loc R T" gives Value "" and Type "T".
       /// </summary>
       public IList<RegistryInstruction> ReadRegistryKeys(ComponentFile cf, IBuildControlReporter reporter, out string errorReason)
       {
           try
           {
               var retVal = new List<RegistryInstruction>();
               foreach (var line in ReadLines("RegistryKeys", out errorReason, false))
               {
                   if (string.IsNullOrWhiteSpace(line))
                       continue;

                   try
                   {
                       var instruction = new RegistryInstruction();
                       string token;
                       int pos = 0;

                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       instruction.Name = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       instruction.Location = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       instruction.Root = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       instruction.Value = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                       {
                         instruction.Type = instruction.Value;
                         instruction.Value = "";
                       }
                       else
                       {
                         instruction.Type = token;
                       }

                       retVal.Add(instruction);
                   }
                   catch (Exception ex)
                   {
                       errorReason = string.Format("[{0}] Failed to read registry key from line {1} ({2})", cf.Name, line, ex.Message);
                       reporter.ReportError("[{0}] Failed to read registry key from line {1} ({2})", cf.Name, line, ex.Message);
                   }
               }

               return retVal;
           }
           catch (Exception ex)
           {
               errorReason = string.Format("[{0}] Failed to read registry key  {1}", cf.Name, ex.Message);
               return null;
           }
       }

       /// <summary>
       /// Columns are command, arguments and type, all required, then an optional level that
       /// defaults to ""; the untouched line is kept in Line.
       /// </summary>
       public IList<SetupCommandInstruction> ReadSetupCommands(ComponentFile cf, IBuildControlReporter reporter, out string errorReason)
       {
           try
           {
               var retVal = new List<SetupCommandInstruction>();
               foreach (var line in ReadLines("SetupCommands", out errorReason, false))
               {
                   if (string.IsNullOrWhiteSpace(line))
                       continue;

                   try
                   {
                       var instruction = new SetupCommandInstruction();
                       string token;
                       int pos = 0;

                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       instruction.Command = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       instruction.Arguments = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       instruction.Type = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                       {
                           instruction.Level = "";
                       }
                       else
                       {
                           instruction.Level = token;
                       }
                       instruction.Line = line;

                       retVal.Add(instruction);
                   }
                   catch (Exception ex)
                   {
                       errorReason = string.Format("[{0}] Failed to read setup command from line {1} ({2})", cf.Name, line, ex.Message);
                       reporter.ReportError("[{0}] Failed to read setup command from line {1} ({2})", cf.Name, line, ex.Message);
                   }
               }

               return retVal;
           }
           catch (Exception ex)
           {
               errorReason = string.Format("[{0}] Failed to read setup command {1}", cf.Name, ex.Message);
               return null;
           }
       }

       /// <summary>
       /// Each line is a name and a value. A leading '*' marks a system variable, and every '*' is
       /// then removed from the name; a value starting with "[~];" sets IsAppended and one ending
       /// with ";[~]" sets IsPrefixed, with every occurrence of that marker removed. Example:
       /// "*MYVAR [~];C:\Tools" gives Name "MYVAR", IsSystem, IsAppended and Value "C:\Tools".
       /// </summary>
       public IList<SystemVariableInstruction> ReadSystemVariables(ComponentFile cf, IBuildControlReporter reporter, out string errorReason)
       {
           try
           {
               var retVal = new List<SystemVariableInstruction>();
               foreach (var line in ReadLines("SystemVariables", out errorReason, false))
               {
                   if (string.IsNullOrWhiteSpace(line))
                       continue;

                   try
                   {
                       var instruction = new SystemVariableInstruction();
                       string token;
                       int pos = 0;

                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       instruction.Name = token;
                       if (!ExtractToken(line, ref pos, out token, out errorReason, true))
                           return null;
                       // Every "]\" becomes "]", so "[X]\bin" reads as "[X]bin".
                       instruction.Value = token.Replace("]\\", "]");
                       if (instruction.Name.StartsWith("*"))
                       {
                         instruction.IsSystem = true;
                         instruction.Name = instruction.Name.Replace("*", "");
                       }
                       else
                       {
                         instruction.IsSystem = false;
                       }
                       if (instruction.Value.StartsWith("[~];"))
                       {
                         instruction.IsPrefixed = false;
                         instruction.IsAppended = true;
                         instruction.Value = instruction.Value.Replace("[~];", "");
                       }
                       else if (instruction.Value.EndsWith(";[~]"))
                       {
                         instruction.IsAppended = false;
                         instruction.IsPrefixed = true;
                         instruction.Value = instruction.Value.Replace(";[~]", "");
                       }
                       else
                       {
                         instruction.IsAppended = false;
                         instruction.IsPrefixed = false;
                       }

                       retVal.Add(instruction);
                   }
                   catch (Exception ex)
                   {
                       errorReason = string.Format("[{0}] Failed to read system variable from line {1} ({2})", cf.Name, line, ex.Message);
                       reporter.ReportError("[{0}] Failed to read system variable from line {1} ({2})", cf.Name, line, ex.Message);
                   }
               }

               return retVal;
           }
           catch (Exception ex)
           {
               errorReason = string.Format("[{0}] Failed to read system variable {1}", cf.Name, ex.Message);
               return null;
           }
       }


      /// <summary>
      /// Grab the next tuple corresponding to the next token in the line. Returns null if no next token was found
      /// </summary>
      /// <param name="line">[in] The line which may contain tokens</param>
      /// <param name="pos">[in/out] The current position on the line. Starts and ends at the beginning of a token</param>
      /// <param name="token">[out] The token extracted</param>
      /// <returns>true if successfull, false if no token was found</returns>
      private bool ExtractToken(string line, ref int pos, out string token, out string errorReason, bool trimQuestionMark = true)
      {
        token = null;

        if (line == null)
        {
          // Both error messages report m_pos, the file cursor, rather than a position inside line.
          errorReason = string.Format("Line at position {0} is empty.", m_pos);
          return false;
        }

        while (pos < line.Length && Char.IsWhiteSpace(line[pos]))
          ++pos;

        // pos must point inside the line. Running out of characters, trailing blanks aside, is
        // how an optional trailing column is detected as absent.
        if (!(pos < line.Length))
        {
          errorReason = string.Format("Line at position {0} is shorter ({1}) than expected ({2}).", m_pos, line.Length, pos);
          return false;
        }

        // Determine the types of quotes
        TokenQuoteType quoteType;
        switch (line[pos])
        {
          case '\'':
            // Two quotes in a row open a ''...'' token that only a second pair of quotes closes,
            // so single quotes may appear inside it.
            if (line[pos + 1] == '\'')
            {
              quoteType = TokenQuoteType.TwoSingleQuotes;
              pos += 2;
            }
            else
            {
              quoteType = TokenQuoteType.SingleQuote;
              ++pos;
            }
            break;

          case '\"':
            quoteType = TokenQuoteType.DoubleQuote;
            ++pos;
            break;

          default:
            quoteType = TokenQuoteType.None;
            break;
        }

        // extract the token
        int startPos = pos;
        bool found = false;
        // pos is incremented before each test, so the first character after the opening delimiter
        // is never a terminator and the token is at least one character long.
        while (!found)
        {
          ++pos;

          switch (quoteType)
          {
            case TokenQuoteType.None:
              found = pos >= line.Length || Char.IsWhiteSpace(line[pos]);
              break;

            case TokenQuoteType.SingleQuote:
              found = line[pos] == '\'';
              break;

            case TokenQuoteType.DoubleQuote:
              found = line[pos] == '"';
              break;

            case TokenQuoteType.TwoSingleQuotes:
              found = line[pos] == '\'' && line[pos + 1] == '\'';
              break;
          }
        }

        token = line.Substring(startPos, pos - startPos);

        // A token that is exactly "?" becomes ""; every caller shown gets this, as the parameter
        // defaults to true.
        if (trimQuestionMark && token == "?")
        {
          token = "";
        }

        // Steps over the closing quote, or over the whitespace after an unquoted token; a ''...''
        // token needs one more step for its second quote.
        ++pos;
        if (quoteType == TokenQuoteType.TwoSingleQuotes)
          ++pos;

        errorReason = string.Empty;
        return true;
      }

      /// <summary>
      /// How the current token is delimited, chosen from its first character.
      /// </summary>
      enum TokenQuoteType
      {
            None,
            SingleQuote,
            DoubleQuote,
            TwoSingleQuotes
      }
    }

    /// <summary>
    /// Filled by ReadShortcuts, one per line, with the columns in the order declared here.
    /// </summary>
    public class ShortcutInstruction
    {
      public string Name { get; set; }
      public string Destination { get; set; }
      public string Command { get; set; }
      public string Arguments { get; set; }
      public string WorkingFolder { get; set; }
    }

    /// <summary>
    /// Filled by ReadRegistryKeys; Value is "" when a line has only four columns.
    /// </summary>
    public class RegistryInstruction
    {
      public string Name { get; set; }
      public string Location { get; set; }
      public string Root { get; set; }
      public string Value { get; set; }
      public string Type { get; set; }
    }

    /// <summary>
    /// Filled by ReadSetupCommands; Level is "" when absent and Line holds the whole source line.
    /// </summary>
    public class SetupCommandInstruction
    {
      public string Command { get; set; }
      public string Arguments { get; set; }
      public string Type { get; set; }
      public string Level { get; set; }
      public string Line { get; set; }
    }

    /// <summary>
    /// Filled by ReadSystemVariables; the flags record the '*' and "[~]" markers removed from Name
    /// and Value, and at most one of IsPrefixed and IsAppended is true.
    /// </summary>
    public class SystemVariableInstruction
    {
      public string Name { get; set; }
      public bool IsSystem { get; set; }
      public bool IsPrefixed { get; set; }
      public bool IsAppended { get; set; }
      public string Value { get; set; }
    }
}
