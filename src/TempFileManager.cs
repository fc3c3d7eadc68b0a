using System.Collections.Generic;

namespace Restreamer
{
    /// <summary>
    /// Process-wide list of temporary file names, reached through GetInstance.
    /// </summary>
    class TempFileManager
    {
        private static TempFileManager singleton = new TempFileManager();

        private List<string> tempFiles = new List<string>();

        private TempFileManager()
        {
        }

        public static TempFileManager GetInstance()
        {
            return TempFileManager.singleton;
        }

        public void RemoveFromTempFileList(string filename)
        {
            tempFiles.Remove(filename);
        }

        /// <summary>
        /// Returns the live list, so callers' changes act on the shared state.
        /// </summary>
        public List<string> GetTempFileList()
        {
            return (tempFiles);
        }

        /// <summary>
        /// Insert throws if index is negative or greater than the current count.
        /// </summary>
        public void AddTempFile(int index, string filename)
        {
            tempFiles.Insert(index, filename);
        }
    }
}
