/*
 * Parses one file-install instruction, a string of single-letter flags, into a build target and
 * option flags. It then expands the instruction into copy instructions that map a source path to a
 * target path, and executes them. Read must run before Install: it fills CopyInstructions except
 * for indirect (@) and online-help (O) entries, whose copies Install builds later from an
 * inventory file or the help processor. Install compares each source with its target by timestamp
 * and size and copies only when they differ. It deletes the old target first with retries and, if
 * allowed, moves a locked file aside or closes its handles through handle.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.BuildControl
{
	public sealed class FileInstruction
	{
		/// <summary>
		/// Used only to have a moved-aside locked file deleted at the next reboot; a null new name
		/// with MOVEFILE_DELAY_UNTIL_REBOOT requests that in Win32.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		internal static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

		internal enum MoveFileFlags
		{
			MOVEFILE_REPLACE_EXISTING = 0x00000001,
			MOVEFILE_COPY_ALLOWED = 0x00000002,
			MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
			MOVEFILE_WRITE_THROUGH = 0x00000008,
		}

		/// <summary>
		/// Starts valid; Read and PrepareCopyInstructions clear IsValid and set InvalidReason on
		/// the first failure they meet.
		/// </summary>
		public FileInstruction()
		{
			IsValid = true;
		}

		/// <summary>
		/// Takes already parsed options instead of a flag string and prepares the single copy at
		/// once, so Instruction is left unset.
		/// </summary>
		public FileInstruction(string source, string target, BuildTarget buildTarget, bool ignoreTarget, bool noSourcePath, bool registerGac, ComponentFile cf, IBuildControlReporter reporter, string targetDir)
		{
			IsValid = true;
			Source = source;
			Target = target;
			BuildTarget = buildTarget;
			IgnoreTarget = ignoreTarget;
			NoSourcePath = noSourcePath;
			RegisterGacAfterInstall = registerGac;

			PrepareCopyInstructions(cf, reporter, source, targetDir);
		}

		public string Source { get; set; }
		/// <summary>
		/// The raw flag string that Read parses, e.g. 'Sn' for an SDK file installed without its
		/// source subfolders.
		/// </summary>
		public string Instruction { get; set; }
		public string Target { get; set; }
		/// <summary>
		/// Set by Read only for indirect and online-help entries; ProcessIndirect uses it as the
		/// output directory for inventory entries.
		/// </summary>
		public string TargetDir { get; set; }

		public override string ToString() => Source + " " + Instruction + " " + Target;

		public bool IsRename { get; private set; }
		public BuildTarget BuildTarget { get; private set; }
		public bool NoSourcePath { get; private set; }
		public bool IgnoreTarget { get; private set; }
		public bool IsIndirect { get; private set; }
		public bool IsIdl { get; private set; }
        public bool IsOnlineHelp { get; private set; }
		public bool RegisterNativeComAfterInstall { get; private set; }
		public bool RegisterServiceAfterInstall { get; private set; }
		public bool RegisterAssemblyComAfterInstall { get; set; }
		public bool RegisterGacAfterInstall { get; set; }
		public bool CreateInteropAssembly { get; set; }
		public bool DelaySignInteropAssembly { get; set; }
		public bool MakeInteropAssemblyPrimary { get; set; }
		public bool CreateWinFormsWrapperForActiveX { get; set; }
		public bool OptionalFile { get; set; }
		public bool IsValid { get; private set; }

		public string InvalidReason { get; private set; }

		public void AddCopyInstruction(string sourcePath, string targetPath)
		{
			if (CopyInstructions == null)
			{
				CopyInstructions = new List<CopyInstruction>();
			}

			CopyInstructions.Add(new CopyInstruction {SourcePath = sourcePath, TargetPath = targetPath, FileInstruction = this});
		}


		/// <summary>
		/// One source-to-target copy; both paths may still contain $TARGET, which is replaced by a
		/// configuration name only when full paths are computed.
		/// </summary>
		[DebuggerDisplay("Copy {SourcePath} => {TargetPath}")]
		public class CopyInstruction
		{
			public FileInstruction FileInstruction { get; set; }
			public string SourcePath { get; set; }
			public string TargetPath { get; set; }

			/// <summary>
			/// For MSBuild, $TARGET becomes the $(Configuration) property instead of a concrete
			/// name.
			/// </summary>
			public string GetMsBuildSourcePath()
			{
				return SourcePath.Replace(@"$TARGET", @"$(Configuration)");
			}

			public string GetMsBuildTargetPath()
			{
				// A .lib target that is not a rename gets $(LibPostfix) before its extension, e.g.
				// 'x.lib' becomes 'x$(LibPostfix).lib', leaving the suffix to MSBuild.
				if (Path.GetExtension(TargetPath) == ".lib" && !FileInstruction.IsRename)
					return TargetPath.Substring(0, TargetPath.Length - 4) + "$(LibPostfix).lib";

				return TargetPath;
			}

			public string GetSourceFullPath(BuildControlArguments args, string sourceDir)
			{
				// An absolute evaluated path replaces sourceDir, as Path.Combine does; GetFullPath
				// then resolves any '..' segments.
				string sourceEval = EvaluateSourcePath(args);
				string sourceCombined = Path.Combine(sourceDir, sourceEval);
				return Path.GetFullPath(sourceCombined);
			}

			public string GetTargetFullPath(BuildControlArguments args, string targetDir)
			{
				var targetEval = GetTargetRelativePath(args);
				string targetCombined = Path.Combine(targetDir, targetEval);
				return Path.GetFullPath(targetCombined);
			}

			private string EvaluateSourcePath(BuildControlArguments args) => HandleTARGET(SourcePath, args);

			public string GetTargetRelativePath(BuildControlArguments args)
			{
				// Any configuration but "Release" gets the debug name, e.g. 'x.lib' to 'xD.lib'.
				// A null target is Release, as in HandleTARGET.
				if (Path.GetExtension(TargetPath) == ".lib" && (args.Target ?? "Release") != "Release" && !FileInstruction.IsRename)
				{
					return TargetPath.Substring(0, TargetPath.Length - 4) + "D.lib";
				}

				return TargetPath;
			}

			/// <summary>
			/// Yields the plain file name and, for .lib files, also the debug name, e.g. 'x.lib'
			/// then 'xD.lib', whatever IsRename or the configuration is.
			/// </summary>
			public IEnumerable<string> GetPossibleTargetNames()
			{
				yield return Path.GetFileName(TargetPath);
				if (Path.GetExtension(TargetPath) == ".lib")
					yield return Path.GetFileName(TargetPath.Substring(0, TargetPath.Length - 4)) + "D.lib";
			}

			public static string HandleTARGET(string source, BuildControlArguments args)
			{
				// Example: 'bin\$TARGET\a.dll' with Target 'Debug' gives 'bin\Debug\a.dll'; with
				// no Target it gives 'bin\Release\a.dll'.
				string targetName = args.Target != null ? args.Target : "Release";
				source = source.Replace("$TARGET", targetName);
				return source;
			}
		}

		public IList<CopyInstruction> CopyInstructions { get; set; }

		/// <summary>
		/// Each recognised letter is removed as it is tested, so characters left at the end are
		/// unknown flags. The method returns false and marks the instruction invalid on the first
		/// error it finds.
		/// </summary>
		public bool Read(ComponentFile cf, IBuildControlReporter reporter)
		{
			string s = Instruction;
			CopyInstructions = new List<CopyInstruction>();

			if (String.IsNullOrWhiteSpace(s))
			{
				reporter.ReportError("[{0}] no instruction for file '{1}'", cf.LocalPath, Source);
				IsValid = false;
				InvalidReason = "Missing instructions";
				return false;
			}

			// Takes the last segment of cf.BasePath that ends in 'SDK' (case-insensitive), and its
			// prefix becomes the product name: 'C:\src\FooSDK\x' gives 'FooSDK', then 'Foo'.
			string basePath =
				cf.BasePath.Split('\\', '/').Reverse().FirstOrDefault(x => x.EndsWith("SDK", StringComparison.InvariantCultureIgnoreCase));

			if (basePath == null)
			{
				reporter.ReportError("[{0}] failed to find SDK directory in path {1}.", cf.LocalPath, cf.BasePath);
				IsValid = false;
				InvalidReason = "Cannot find product name";

				return false;
			}

			basePath = basePath.Substring(0, basePath.Length - "SDK".Length);
			string componentOutputDir = "";

			// Only one target letter is taken, tested in the order A, a/P, S, T, I. A second
			// target letter stays in s and is rejected as unknown at the end. Output directories
			// for product 'Foo' are '..\Foo', '..\FooSDK' or '..\FooTest'.
			if (GetChar('A', ref s))
			{
				BuildTarget = BuildTarget.Product;
				componentOutputDir = Path.Combine("..", basePath);
			}
			else if (GetChar('a', ref s) || GetChar('P', ref s))
			{
				reporter.ReportWarning("[{0}] Flag 'a' or 'P' are deprecated and should not be used. Use 'A' to specify the product target.", cf.LocalPath);
				BuildTarget = BuildTarget.Product;
				componentOutputDir = Path.Combine("..", basePath);
			}
			else if (GetChar('S', ref s))
			{
				BuildTarget = BuildTarget.SDK;
				componentOutputDir = Path.Combine("..", basePath + "SDK");
			}
			else if (GetChar('T', ref s))
			{
				BuildTarget = BuildTarget.Test;
				componentOutputDir = Path.Combine("..", basePath + "Test");
			}
			else if (GetChar('I', ref s))
			{
				BuildTarget = BuildTarget.SDK;
				componentOutputDir = Path.Combine("..", basePath + "SDK");
				IsIdl = true;
			}
			else
			{
				reporter.ReportError("[{0}] no target selected for file '{1}'", cf.LocalPath, Source);
				IsValid = false;
				InvalidReason = "Missing target";
				return false;
			}

			// Letters are case-sensitive: 'r' and 'R' both mean native COM registration, while 'o'
			// (optional) and 'O' (online help) differ. A repeated letter is accepted, since
			// GetChar removes every occurrence.
			IgnoreTarget = GetChar('t', ref s);
			NoSourcePath = GetChar('n', ref s);
			RegisterNativeComAfterInstall = GetChar('r', ref s) || GetChar('R', ref s);
			RegisterServiceAfterInstall = GetChar('q', ref s);
			RegisterAssemblyComAfterInstall = GetChar('z', ref s);
			RegisterGacAfterInstall = GetChar('G', ref s);
			CreateInteropAssembly = GetChar('m', ref s);
			DelaySignInteropAssembly = GetChar('l', ref s);

			// The interop flags form a chain: l requires m, and p requires l.
			if (DelaySignInteropAssembly && !CreateInteropAssembly)
			{
				reporter.ReportError($"[{cf.LocalPath}] Delay signing ('l' flag) is only valid when 'm' flag is also set");
				IsValid = false;
				InvalidReason = "Delay signing ('l' flag) is only valid when 'm' flag is also set";
				return false;
			}

			MakeInteropAssemblyPrimary = GetChar('p', ref s);

			if (MakeInteropAssemblyPrimary && !DelaySignInteropAssembly)
			{
				reporter.ReportError($"[{cf.LocalPath}] Primary interop ('p' flag) is only valid when 'l' flag is also set");
				IsValid = false;
				InvalidReason = "Primary interop ('p' flag) is only valid when 'l' flag is also set";

				return false;
			}

			CreateWinFormsWrapperForActiveX = GetChar('x', ref s);
			OptionalFile = GetChar('o', ref s);
			IsRename = GetChar('>', ref s);
			IsIndirect = GetChar('@', ref s);
			IsOnlineHelp = GetChar('O', ref s);

			if (s.Length != 0)
			{
				reporter.ReportError("[{0}] unknown instruction(s) '{1}' file '{2}'", cf.LocalPath, s, Source);
				IsValid = false;

				InvalidReason = $"Unknown instruction '{s}'";
				return false;
			}

            // Indirect and online-help entries only keep the output directory here; Install builds
            // their copies later, so CopyInstructions stays empty after Read.
            if (IsIndirect || IsOnlineHelp)
			{
				TargetDir = componentOutputDir;
				return true;
			}

			return PrepareCopyInstructions(cf, reporter, Source, componentOutputDir);
		}

		/// <summary>
		/// compDir is the base for source paths and targetDir for target paths. Success accumulates
		/// over all copies, so one failure does not skip the rest. Cancellation is checked after
		/// each copy and throws.
		/// </summary>
		public bool Install(ComponentFile cf, string compDir, string targetDir, BuildControlArguments args, IBuildControlReporter reporter)
		{
			bool success = true;

			if (IsIndirect)
			{
				success = ProcessIndirect(cf, reporter);

				if (!success)
					return false;
			}
			else if (IsOnlineHelp)
			{
				CopyInstructions.Clear();
                success = OnlineHelpProcessor.GenerateCopyInstructions(this, compDir);

				if (!success)
					return false;
			}

			// Null for an instance made with the parameterless constructor and never read, or when
			// preparation failed before the list was created.
			if (CopyInstructions == null)
				return false;

			foreach (CopyInstruction c in CopyInstructions)
			{
				string fileTarget = c.GetTargetFullPath(args, targetDir);
				string fileSource = c.GetSourceFullPath(args, compDir);

				// A missing source is skipped with a warning only for optional files; otherwise
				// CompareAndCopy reports it as a copy failure.
				if (!File.Exists(fileSource) && OptionalFile)
				{
					reporter.ReportWarning("Missing optional file {0}", fileSource);
					continue;
				}

				string sourceReport = c.SourcePath;
				// The relative source path with $TARGET resolved is used only in messages.
				success &= CompareAndCopy(cf, CopyInstruction.HandleTARGET(sourceReport, args), fileSource, fileTarget, args, reporter);

				args.CancellationToken.ThrowIfCancellationRequested();
			}

			// Flare input files are updated only when every copy succeeded. The callback lets the
			// processor delete stale files with the same locked-file handling.
			if (success && IsOnlineHelp && args.UpdateFlareInputFiles)
			{
				if (string.IsNullOrEmpty(args.FlareContentPath))
				{
					reporter.ReportError($"[{cf.LocalPath}] Cannot update flare files because no flare path is set in the root file");
					return false;
				}

				success = OnlineHelpProcessor.UpdateFlareInputFiles(cf, Path.Combine(compDir, Source), Path.Combine(cf.BasePath, args.FlareContentPath),
					(f) => TryDeleteTargetFile(cf, f, args, reporter), args, reporter);
			}

			return success;
		}

		internal bool ProcessIndirect(ComponentFile cf, IBuildControlReporter reporter)
		{
			string error;
			// The inventory file is read from cf.BasePath\cf.LocalPath\Source, and
			// CopyInstructions is replaced by one copy for each entry listed there.
			var ii = ReadIndirectFile(Path.Combine(cf.BasePath, cf.LocalPath, Source), out error);
			if (ii == null)
			{
				reporter.ReportError("[{0}] Could not read indirect file '{1}' because: {2}", cf.LocalPath, Source, error);
				return false;
			}

			CopyInstructions.Clear();
			bool succeeded = true;
			foreach (FileInstruction fi in ii)
			{
				succeeded &= PrepareCopyInstructions(cf, reporter, fi, TargetDir);
			}

			return succeeded;
		}

		/// <summary>
		/// Indirect variant: the target is targetDir\Target plus the entry's own Target, or its
		/// Source when that is blank. The bracket check tests this instruction's Target, not the
		/// entry's.
		/// </summary>
		private bool PrepareCopyInstructions(ComponentFile cf, IBuildControlReporter reporter, FileInstruction source, string targetDir)
		{
			// Rejects any bracketed word, e.g. '[bin]', in Target; Groups[1] holds the first such
			// word for InvalidReason.
			var destRegEx = new Regex(@"(\[\w+\])");
			var match = destRegEx.Match(Target);
			if (match.Success)
			{
				reporter.ReportError("[{0}] Target directory contains invalid destination '{1}'", cf.LocalPath, Source);
				IsValid = false;
				InvalidReason = "Invalid destination: " + match.Groups[1];
				return false;
			}

			var realTarget = Target;

			// won't be combined if is absolute, or will if relative
			string fileTarget = Path.Combine(targetDir, realTarget, string.IsNullOrWhiteSpace(source.Target) ? source.Source : source.Target);


			if (CopyInstructions == null)
			{
				CopyInstructions = new List<CopyInstruction>();
			}

			CopyInstructions.Add(new CopyInstruction
			{
				SourcePath = source.Source,
				TargetPath = fileTarget,
				FileInstruction = this
			});

			return true;
		}

		/// <summary>
		/// Example: targetDir '..\FooSDK', Target 'lib' and source 'x64\$TARGET\a.lib' give
		/// '..\FooSDK\lib\x64\$TARGET\a.lib'. With 'n' the target becomes '..\FooSDK\lib\a.lib';
		/// with 't' the $TARGET segment is dropped.
		/// </summary>
		private bool PrepareCopyInstructions(ComponentFile cf, IBuildControlReporter reporter, string source, string targetDir)
		{
			var destRegEx = new Regex(@"(\[\w+\])");
			var match = destRegEx.Match(Target);
			if (match.Success)
			{
				reporter.ReportError("[{0}] Target directory contains invalid destination '{1}'", cf.LocalPath, Source);
				IsValid = false;
				InvalidReason = "Invalid destination: " + match.Groups[1];
				return false;
			}

			var realTarget = Target;

			// won't be combined if is absolute, or will if relative
			string fileTarget = Path.Combine(targetDir, realTarget, source);

			// For a rename, Target is the full new file name, so the source name is not appended.
			if (IsRename)
			{
				fileTarget = Path.Combine(targetDir, realTarget);
			}
			else
			{
				if (NoSourcePath)
				{
					try
					{
						// An ArgumentException while building the name becomes a validation error
						// instead of escaping.
						fileTarget = Path.Combine(targetDir, realTarget, Path.GetFileName(source));
					}
					catch (ArgumentException ex)
					{
						reporter.ReportError("[{0}] Error making target file name for '{1}': {2}", cf.LocalPath, source, ex.Message);
						IsValid = false;
						InvalidReason = "Couldn't create target file name (" + cf.LocalPath + ")";
						return false;
					}
				}

				if (IgnoreTarget)
				{
					// Both the '$TARGET\' and '\$TARGET' forms (with either separator) are removed so
					// that no empty segment remains.
					fileTarget = fileTarget.Replace(@"$TARGET\", "").Replace("$TARGET/", "");
					fileTarget = fileTarget.Replace(@"\$TARGET", "").Replace("/$TARGET", "");
				}
			}

			if (CopyInstructions == null)
			{
				CopyInstructions = new List<CopyInstruction>();
			}

			Debug.Assert(!IsOnlineHelp && !IsIndirect, "Should not be here");
			CopyInstructions.Add(new CopyInstruction
			{
				SourcePath = source,
				TargetPath = fileTarget,
				FileInstruction = this
			});

			// An IDL file also installs its generated header and _i.c file into targetDir\include,
			// keeping the source's relative path: 'api\x.idl' adds 'api\x.h' and 'api\x_i.c'.
			if (IsIdl)
			{
				Debug.Assert(realTarget.Contains("idl"));

				string idl1Source = Path.ChangeExtension(source, ".h");
				string idl2Source = ReplaceEndPath(source, ".idl", "_i.c");

				string idlTarget = Path.Combine(targetDir, "include");

				string[] idlRenderedFiles = {idl1Source, idl2Source};

				foreach (string s in idlRenderedFiles)
				{
					CopyInstruction idlCopy = new CopyInstruction
					{
						SourcePath = s,
						TargetPath = Path.Combine(idlTarget, s),
						FileInstruction = this
					};

					CopyInstructions.Add(idlCopy);
				}
			}

			return true;
		}

		/// <summary>
		/// Returns null with a reason when Read gives a non-empty error message, when entries fail
		/// to parse, or when content is left unread.
		/// </summary>
		private IList<FileInstruction> ReadIndirectFile(string fileName, out string errorReason)
		{
			var indirect = new Reader();

			string s = indirect.Read(fileName);
			if (!string.IsNullOrEmpty(s))
			{
				errorReason = $"Failed to open Inventory file because: {s}";
				return null;
			}

			var ilist = indirect.ReadFileInstructions(true, out errorReason);
			if (ilist == null)
				return null;

			if (!indirect.AtEnd())
			{
				errorReason = "Failed to reach the end of the Inventory file";
				return null;
			}

			errorReason = String.Empty;
			return ilist;
		}

		/// <summary>
		/// Swaps the suffix by length: 'a\x.idl' with '.idl' and '_i.c' gives 'a\x_i.c'. The ending
		/// is checked only by Debug.Assert.
		/// </summary>
		private string ReplaceEndPath(string fileTarget, string oldPath, string newPath)
		{
			var original = fileTarget.Substring(fileTarget.Length - oldPath.Length);
			Debug.Assert(original == oldPath);

			return fileTarget.Substring(0, fileTarget.Length - oldPath.Length) + newPath;
		}


		/// <summary>
		/// Reports and returns false on any compare or copy error, but rethrows cancellation so
		/// Install stops. Files judged equal are not touched.
		/// </summary>
		private bool CompareAndCopy(ComponentFile cf, string source, string fileSource, string fileTarget, BuildControlArguments args, IBuildControlReporter reporter)
		{
			bool falseOrNotSameFile;
			try
			{
				falseOrNotSameFile = !Compare(fileSource, fileTarget);
			}
			catch (Exception ex)
			{
				reporter.ReportError("[{0}] Could not compare file '{1}': {2}", cf.LocalPath, source, ex.Message);
				if (args.IsVeryVerbose)
				{
					reporter.Report(ex.ToString());
				}

				return false;
			}

			if (!falseOrNotSameFile)
			{
				if (args.IsVerbose)
				{
					reporter.Report("[{0}] Unchanged '{1}' == {2}\n", cf.LocalPath, source, fileTarget);
				}
			}
			else
			{
				// Delete comes first because File.Copy without overwrite throws when the target
				// exists. A missing source fails before the installed target is deleted.
				try
				{
					if (!File.Exists(fileSource))
						throw new FileNotFoundException($"Could not find file '{fileSource}'.", fileSource);

					if (File.Exists(fileTarget))
					{
						TryDeleteTargetFile(cf, fileTarget, args, reporter);
					}
					else
					{
						// Only a new target needs its directory chain created, since an existing
						// target's folder already exists.
						CheckDirectory(fileTarget);
					}

					Debug.Assert(!File.Exists(fileTarget), "Failed to delete file");
					File.Copy(fileSource, fileTarget);
					// Clearing read-only on the new copy lets a later install delete it.
					RemoveReadOnlyFlag(fileTarget);

					if (args.IsVerbose)
					{
						reporter.Report("[{0}] Copied '{1}' -> {2}\n", cf.LocalPath, source, fileTarget);
					}
				}
				catch (OperationCanceledException)
				{
					throw;
				}
				catch (Exception ex)
				{
					reporter.ReportError("[{0}] Could not copy file '{1}' ({2}): {3}", cf.LocalPath, source, ex.GetType(), ex.Message);
					if (args.IsVeryVerbose)
					{
						reporter.Report(ex.ToString());
					}

					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns quietly when there is no target. Otherwise it clears read-only and deletes with
		/// retries. It then polls while the file stays visible and finally tries one more delete.
		/// </summary>
		private void TryDeleteTargetFile(ComponentFile cf, string fileTarget, BuildControlArguments args, IBuildControlReporter reporter)
		{
			if (!File.Exists(fileTarget))
				return;

			RemoveReadOnlyFlag(fileTarget);

			// Try to delete the file
			RemoveTargetFile(fileTarget, args, reporter);

			if (File.Exists(fileTarget))
			{
				if (args.IsVerbose)
				{
					reporter.Report("[{0}] Waiting for old file '{1}' to be deleted\n", cf.LocalPath, Path.GetFileName(fileTarget));
				}

				// Incase there's a delay pausing builds for 1-3 seconds to make sure target file doesn't exist.
				int timeout = 10;
				// The pre-decrement runs the loop at most 9 times, about 1.8 seconds at 200 ms
				// each.
				while (File.Exists(fileTarget) && --timeout > 0)
				{
					args.CancellationToken.ThrowIfCancellationRequested();

					Thread.Sleep(200);
				}

				// If file still exists, try to delete once more
				if (File.Exists(fileTarget))
				{
					if (args.IsVerbose)
					{
						reporter.Report("[{0}] Delete file succeeded for '{1}', but file remains. Trying again",
							cf.LocalPath,
							Path.GetFileName(fileTarget));
					}

					RemoveTargetFile(fileTarget, args, reporter);
				}
			}
		}

		private static void RemoveReadOnlyFlag(string filename)
		{
			FileAttributes fileAttributes = File.GetAttributes(filename);
			if (fileAttributes.HasFlag(FileAttributes.ReadOnly))
			{
				File.SetAttributes(filename, fileAttributes & ~FileAttributes.ReadOnly);
			}
		}

		/// <summary>
		/// Makes up to 10 delete attempts 200 ms apart on UnauthorizedAccessException (about 2 s),
		/// then a final attempt; other exceptions propagate at once. If the final attempt is
		/// denied, the exception is rethrown unless ForceMoveLockedFiles is set.
		/// </summary>
		private void RemoveTargetFile(string fileTarget, BuildControlArguments args, IBuildControlReporter reporter)
		{
			// First, try to delete the locked file for a some length of time
			for (int i = 0; i < 10; ++i)
			{
				try
				{
					File.Delete(fileTarget);
					return;
				}
				catch (UnauthorizedAccessException)
				{
					Thread.Sleep(200);
				}
			}

			// We don't *really* care exactly what was locking the file, but try to delete one more time, which will throw UnauthorizedAccessException
			// if the file is *still* locked. Then deal with it.
			try
			{
				File.Delete(fileTarget);
			}
			catch (UnauthorizedAccessException)
			{
				if (!args.ForceMoveLockedFiles)
					throw;

				// The file *still* existed, which means the lock *still* persists.
				// At this stage, it's completely unknown what's pinning the file, but we
				// need to move it so the updated one can be deployed.
				string badFile = null;
				// Picks the first free name 'name.N.bak' counting from 1, e.g. 'a.dll.1.bak', then
				// 'a.dll.2.bak'.
				int i = 0;
				do
				{
					++i;
					badFile = Path.Combine(Path.GetDirectoryName(fileTarget), string.Format("{0}.{1}.bak", Path.GetFileName(fileTarget), i));

				} while (File.Exists(badFile));

				try
				{
					File.Move(fileTarget, badFile);
				}
				catch (UnauthorizedAccessException)
				{
					// When even the move is denied, handles are closed through handle.exe and the
					// method returns without deleting again. If the target still exists, the later
					// File.Copy throws and that error is reported.
					TryRemoveLockHandle(fileTarget, args, reporter);

					return;
				}

				// The moved file may still be locked, so its removal is left to the system at the
				// next reboot.
				if (!MoveFileEx(badFile, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
				{
					reporter.ReportError("Failed to schedule target file {0} for deletion next reboot", badFile);
				}

				reporter.Report("[{0}] was locked, but has been moved out of the way\n", fileTarget);
			}
		}

		private void TryRemoveLockHandle(string lockedFile, BuildControlArguments args, IBuildControlReporter reporter)
		{
			// Runs handle.exe on the path with a 4 s timeout; -accepteula skips the interactive
			// licence prompt.
			CommandLineProgramProcessResult r = CommandLineProgramProcess.RunProgram("handle.exe", null, $"-accepteula \"{lockedFile}\"", TimeSpan.FromSeconds(4));
			if (r.HasTimedOut)
			{
				reporter.ReportError("Failed to launch 'handle.exe' to unlock handle on {0} due to timeout", lockedFile);
				return;
			}

			if (r.ExitCode != 0)
			{
				reporter.ReportError("Failed to unlock handle on {0}: handle.exe returned exit code {1}\n[Standard Output:]\n{2}\n[Standard Error:]\n{3}", lockedFile, r.ExitCode, r.StandardOutput, r.StandardError);
				return;
			}

			// Matches lines of the form '<process> pid: <n> ... type: <kind> <hex>:' and captures
			// the holder, the decimal pid and the hexadecimal handle.
			var re = new Regex(@"(?<holder>\S+)\s+pid: (?<pid>\d+).+type: (?<type>\S+)\s+(?<handle>[0-9a-fA-F]+):");

			// Splitting on CR and LF separately leaves empty entries, which simply fail to match.
			string[] lines = r.StandardOutput.Split(Environment.NewLine.ToCharArray());
			var locks = lines
				.Select(line => new { line, m = re.Match(line) })
				.Where(a => a.m.Success)
				.Select(a => new
				{
					Holder = a.m.Groups["holder"].Value,
					Pid = int.Parse(a.m.Groups["pid"].Value),
					Handle = Convert.ToUInt32(a.m.Groups["handle"].Value, 16)
				})
				.ToList();

			if (locks.Count == 0)
			{
				reporter.Report("WARNING: No handles could be found on locked file {0}", lockedFile);
				return;
			}

			foreach (var l in locks)
			{
				if (args.IsVerbose)
				{
					reporter.Report($"Attempting to unlock handle kept by {l.Holder} ({l.Pid})");
				}

				UnlockHandle(l.Handle, l.Pid, l.Holder, args, reporter);

				reporter.ReportWarning($"Lock kept by {l.Holder} ({l.Pid} had to be forcefully removed. Process may be in an unpredicable state.");
			}
		}

		private void UnlockHandle(uint handleId, int owningPid, string owningProcess, BuildControlArguments buildArgs, IBuildControlReporter reporter)
		{
			string path = "handle.exe";
			// The handle goes back as hex; -c closes it in process -p, and -y skips the
			// confirmation.
			string args = $"-accepteula -p {owningPid} -c {handleId:X} -y";

			if(buildArgs.IsVeryVerbose)
				reporter.Report("Calling " + path + " with args: " + args);

			var r = CommandLineProgramProcess.RunProgram(path, null, args, TimeSpan.FromSeconds(5));
			if (r.ExitCode != 0)
			{
				reporter.ReportError($"Failed to unlock handle held by {owningProcess}({owningPid}): handle.exe returned {r.ExitCode}\n" +
				                     "[Standard Output:]\n" + r.StandardOutput + "\n" +
				                     "[Standard Error:]\n" + r.StandardError);
			}
		}

		/// <summary>
		/// Recurses to the outermost missing ancestor first, then creates each directory on the way
		/// back. It stops at an empty parent, such as the one of a bare file name.
		/// </summary>
		private void CheckDirectory(string fileTarget)
		{
			var targetDir = Path.GetDirectoryName(fileTarget);
			if (string.IsNullOrWhiteSpace(targetDir))
				return;

			if (Directory.Exists(targetDir))
				return;

			CheckDirectory(targetDir);

			Directory.CreateDirectory(targetDir);
		}

		/// <summary>
		/// Files count as equal only when both exist and share last write time and length. Contents
		/// are not read, so a changed file with the same size and timestamp is not copied.
		/// </summary>
		private bool Compare(string fileSource, string fileTarget)
		{
			FileInfo source = new FileInfo(fileSource);
			FileInfo target = new FileInfo(fileTarget);
			if (!source.Exists)
				return false;
			if (!target.Exists)
				return false;
			if (target.LastWriteTime != source.LastWriteTime)
				return false;
			if (target.Length != source.Length)
				return false;
			return true;
		}

		/// <summary>
		/// Case-sensitive test; on a hit every occurrence is removed so that leftovers reveal
		/// unknown flags, e.g. 'AnA' tested for 'A' leaves 'n'.
		/// </summary>
		private bool GetChar(char ch, ref string instruction)
		{
			if (!instruction.Contains(ch))
				return false;

			instruction = instruction.Replace(new string(ch, 1), "");

			return true;
		}
	}
}
