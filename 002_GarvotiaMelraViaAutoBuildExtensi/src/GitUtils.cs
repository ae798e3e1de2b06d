/*
 * Reads git state straight from the .git folder on disk, without running git: whether a folder is
 * a repository, which branch HEAD points to, and whether an index lock exists. Branch lookup first
 * maps HEAD's ref to a file under refs/heads and, failing that, to a branch section in the config
 * file. A nested watcher observes the .git folder and raises a single debounced event after HEAD
 * changes.
 */
using Garvotia.MelraVia.BuildControl;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvotia.MelraVia.AutoBuildExtension
{
	internal static class GitUtils
	{
		/// <summary>
		/// Watches a .git folder for changes to HEAD and raises InformationChanged once activity
		/// settles. Each matching file event restarts a 500 ms one-shot timer; when it fires and
		/// HEAD is missing, the timer is re-armed rather than reporting. The event is raised on the
		/// timer's thread pool thread, not the UI thread.
		/// </summary>
		public class GitWatcher : IDisposable
		{
			static readonly string[] s_interestingFiles = new string[]
			{
				"head",
			};
			public event EventHandler? InformationChanged;

			private FileSystemWatcher? m_watcher;
			private System.Timers.Timer? m_timer;

			public GitWatcher(string gitFolder)
			{
				m_watcher = new FileSystemWatcher(gitFolder);
				m_watcher.Changed += WatchedFileChanged;
				m_watcher.Deleted += WatchedFileChanged;
				m_watcher.Created += WatchedFileChanged;
				m_watcher.EnableRaisingEvents = true;

				m_timer = new System.Timers.Timer(500);
				m_timer.AutoReset = false;
				m_timer.Enabled = false;
				m_timer.Elapsed += NotifyTimerElapsed;
			}
			private void NotifyTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
			{
				if (!HasAllInterestingFiles())
				{
					// HEAD can be briefly absent while it is being rewritten, so the check is
					// repeated every 500 ms until the file is back.
					m_timer!.Enabled = true;
				}
				else
					InformationChanged?.Invoke(this, EventArgs.Empty);
			}
			private bool IsInterestingFile(string fname)
			{
				if (s_interestingFiles.Contains(fname, StringComparer.OrdinalIgnoreCase))
					return true;
				return false;
			}
			private bool HasAllInterestingFiles()
			{
				foreach (var file in s_interestingFiles)
				{
					var path = Path.Combine(m_watcher!.Path, file);
					if (!File.Exists(path))
						return false;
				}
				return true;
			}

			private void WatchedFileChanged(object sender, FileSystemEventArgs e)
			{
				if (!IsInterestingFile(e.Name))
					return;
				// Turning the timer off and on restarts its 500 ms countdown, so a burst of events
				// yields one notification 500 ms after the last.
				m_timer!.Enabled = false;
				m_timer.Enabled = true;
			}

			[SuppressMessage(category: "Reliability", checkId: "CA2213: Dispose components", Justification = "This is disposed.")]
			public void Dispose()
			{
				if (m_watcher != null)
				{
					m_watcher.EnableRaisingEvents = false;
					m_watcher.Changed -= WatchedFileChanged;
					m_watcher.Deleted -= WatchedFileChanged;
					m_watcher.Created -= WatchedFileChanged;
					m_watcher.Dispose();
					m_watcher = null;
				}
				m_timer?.Dispose();
				m_timer = null;
			}
		}

		public static bool IsGitRepository(BuildControlUnit? unit) => IsGitRepository(unit?.BasePath);

		/// <summary>
		/// A folder counts as a repository only when it has a .git subfolder containing HEAD; a
		/// .git file, as used by worktrees or submodules, fails the directory check.
		/// </summary>
		public static bool IsGitRepository(string? srcFolder)
		{
			if (string.IsNullOrEmpty(srcFolder))
				return false;

			var gitFolder = Path.Combine(srcFolder, ".git");
			if (!Directory.Exists(gitFolder))
				return false;

			if (!File.Exists(Path.Combine(gitFolder, "HEAD")))
				return false;

			return true;
		}
		/// <summary>
		/// Lists branch ref files under refs/heads, including nested folders. For gitFolder
		/// "C:\r\.git" and file "C:\r\.git\refs\heads\feature\x", Name becomes "feature/x" and
		/// RefPath "refs/heads/feature/x", the form HEAD uses.
		/// </summary>
		private static IList<BranchInfo> GetBranches(string gitFolder)
		{
			var refsHeadsFolder = Path.Combine(gitFolder, "refs", "heads");
			if (!Directory.Exists(refsHeadsFolder))
				return Array.Empty<BranchInfo>();

			var offs = refsHeadsFolder.Length + 1;
			var offsa = (gitFolder.Length + 1);
			var rv = new List<BranchInfo>();

			foreach (var it in Directory.EnumerateFiles(refsHeadsFolder, "*", SearchOption.AllDirectories))
			{
				if (it.Length <= offs)
					continue;
				var branchName = it.Substring(offs);
				var tmp = new BranchInfo
				{
					Name = branchName.Replace('\\', '/'),
					RefPath = it.Substring(offsa).Replace('\\', '/')
				};
				rv.Add(tmp);
			}
			return rv;
		}
		/// <summary>
		/// Collects branches from [branch "name"] sections of the config file, reading each
		/// section's remote and merge entries.
		/// </summary>
		private static IList<BranchInfo> GetBranchesFromConfig(string gitFolder)
		{
			var configFile = Path.Combine(gitFolder, "config");
			if (!File.Exists(configFile))
				return Array.Empty<BranchInfo>();

			var re = new Regex("^\\[branch \"([^\"]+)\"\\]");

			var rv = new List<BranchInfo>();

			IList<string> lines = File.ReadAllLines(configFile);

			for (int i = 0; i < lines.Count; ++i)
			{
				var item = lines[i].Trim();

				var match = re.Match(item);
				if (!match.Success)
					continue;
				var branch = new BranchInfo
				{
					Name = match.Groups[1].Value,
				};

				// Moves past the header line; ReadBranchInfo leaves i just before the next section
				// header, so the loop's ++i lands on that header.
				++i;
				ReadBranchInfo(branch, lines, ref i);
				rv.Add(branch);
			}

			return rv;
		}
		private static void ReadBranchInfo(BranchInfo bi, IList<string> lines, ref int i)
		{
			for (; i < lines.Count; ++i)
			{
				var line = lines[i].Trim();
				// A new section starts here; stepping i back by one lets the caller's loop
				// increment reach this header instead of skipping it.
				if (line.StartsWith("["))
				{
					--i;
					return;
				}
				var parts = line.Split(new char[] { '=' }, 2);
				if (parts.Length != 2)
					continue;

				var firstPart = parts[0].Trim();
				var secondPart = parts[1].Trim();

				switch (firstPart)
				{
					case "remote":
						bi.RemoteName = secondPart;
						break;
					case "merge":
						bi.RefPath = secondPart;
						break;
				}
			}
		}
		/// <summary>
		/// Returns the branch name for a HEAD of the form "ref: refs/heads/main"; a detached HEAD
		/// holding a commit hash has no colon and yields null, as does a ref matching neither loose
		/// ref files nor config sections.
		/// </summary>
		public static string? GetBranchName(BuildControlUnit unit)
		{
			var gitFolder = Path.Combine(unit.BasePath, ".git");
			var headFile = Path.Combine(gitFolder, "HEAD");
			if (!File.Exists(headFile))
				return null;

			var headParts = File.ReadAllText(headFile).Split(new char[] { ':' }, 2);
			if (headParts.Length != 2)
				return null;

			if (headParts[0].Trim() != "ref")
				return null;

			var headRef = headParts[1].Trim();

			var branches = GetBranches(gitFolder);
			var selectedBranch = branches?.FirstOrDefault(bi => string.Equals(bi.RefPath, headRef, StringComparison.OrdinalIgnoreCase));
			if (selectedBranch == null)
			{
				// A config section names the local branch; its merge ref is the upstream's, which may differ.
				branches = GetBranchesFromConfig(gitFolder);
				selectedBranch = branches?.FirstOrDefault(bi => string.Equals("refs/heads/" + bi.Name, headRef, StringComparison.OrdinalIgnoreCase));
			}

			return selectedBranch?.Name;
		}
		/// <summary>
		/// git holds index.lock while it writes the index, so its presence is taken as another
		/// operation in progress.
		/// </summary>
		public static bool IsOperationOngoing(RootFile rootFile)
		{
			var gitFolder = Path.Combine(rootFile.BasePath, ".git");
			var indexLock = Path.Combine(gitFolder, "index.lock");
			if (File.Exists(indexLock))
				return true;
			return false;
		}
		public static GitWatcher GetWatcher(BuildControlUnit unit)
		{
			var gitFolder = Path.Combine(unit.BasePath, ".git");

			return new GitWatcher(gitFolder);
		}

		[DebuggerDisplay("{" + nameof(Name) + "}")]
		private sealed class BranchInfo
		{
			public string? Name { get; set; }

			public string? RemoteName { get; set; }
			public string? RefPath { get; set; }
		}
	}
}
