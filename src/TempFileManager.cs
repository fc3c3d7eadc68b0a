using System;
using System.Collections.Generic;
using System.Linq;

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
            lock (tempFiles)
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
        /// Deletes, through the given delete, each entry that starts with the prefix, passing the
        /// rest of the entry, and drops the entry once its file is deleted. The entries are copied
        /// out first under the lock, because other streams' threads change the list meanwhile, and
        /// the deletes run outside it. A failed delete is logged and the others still run.
        /// </summary>
        public void DeleteTempFiles(string prefix, Action<string> delete)
        {
            string[] entries;
            lock (tempFiles)
                entries = tempFiles.ToArray();

            foreach (string filename in entries.Where(entry => entry.StartsWith(prefix)))
            {
                try
                {
                    delete(filename.Substring(prefix.Length));
                    RemoveFromTempFileList(filename);
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to expire old segment: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Insert throws if index is negative or greater than the current count.
        /// </summary>
        public void AddTempFile(int index, string filename)
        {
            lock (tempFiles)
                tempFiles.Insert(index, filename);
        }
    }
}
