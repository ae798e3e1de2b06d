using System.IO;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// One help page: an embedded markdown document and the folder it is listed under.
    /// </summary>
    class HelpFileEntry
    {
        public HelpFileEntry(string docName, string folder)
        {
            DocName = docName;
            Folder = folder;
        }

        public string DocName { get; }
        public string Folder { get; }
        /// <summary>
        /// The name shown in the list: the document name without ".md".
        /// </summary>
        public string Title => Path.GetFileNameWithoutExtension(DocName);
        public string Markdown { get; set; }
    }
}
