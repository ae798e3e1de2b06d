/*
 * Collects markdown help documents embedded as resources, first from the assembly that defines
 * RootFile and then from this extension's assembly, into an observable list when the view model is
 * built. Each document's text is read fully as UTF-8 at that point, so the window works from
 * memory afterwards. The view model also tracks which entry the user has selected and notifies the
 * view when that changes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Text;

using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    class HelpWindowVM : ViewModelBase
    {
        public ObservableCollection<HelpFileEntry> HelpEntries { get; } = new ObservableCollection<HelpFileEntry>();

        public HelpWindowVM()
        {
            LoadHelpFiles();
        }

        private void LoadHelpFiles()
        {
            LoadHelpFilesFromAssembly(typeof(RootFile).Assembly);
            LoadHelpFilesFromAssembly(typeof(HelpWindowVM).Assembly);
        }

        private void LoadHelpFilesFromAssembly(Assembly assembly)
        {
            foreach (var s in assembly.GetManifestResourceNames())
            {
                if (!s.EndsWith(".md", StringComparison.Ordinal))
                    continue;

                var markdownStream = assembly.GetManifestResourceStream(s);
                if (markdownStream == null)
                    continue;

                var docName = s;
                var folder = "Help";
                // Resource names are dotted paths. For "A.Docs.Guide.md" the segments are A, Docs,
                // Guide and md, so docName is "Guide.md" and folder is "Docs". "A.Guide.md" gives
                // "Guide.md" in folder "Help", and a bare "Guide.md" keeps its whole name and
                // folder "Help".
                var segments = s.Split('.');
                if (segments.Length > 2)
                    docName = segments[segments.Length - 2] + "." + segments[segments.Length - 1];
                if (segments.Length > 3)
                    folder = segments[segments.Length - 3];

                var helpFileEntry = new HelpFileEntry(docName, folder);
                // Disposing the reader also closes the resource stream.
                using (var reader = new StreamReader(markdownStream, Encoding.UTF8))
                {
                    helpFileEntry.Markdown = reader.ReadToEnd();
                }
                this.HelpEntries.Add(helpFileEntry);
            }
        }

        private HelpFileEntry m_selectedHelpFile;

        public HelpFileEntry SelectedHelpFile
        {
            get => m_selectedHelpFile;
            set
            {
                // Assigning the entry that is already selected raises no change notification.
                if (Equals(value, m_selectedHelpFile)) return;
                m_selectedHelpFile = value;
                OnPropertyChanged(nameof(this.SelectedHelpFile));
            }
        }
    }
}
