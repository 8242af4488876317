/*
 * Lists every file under a directory tree by depth-first recursion; a null or missing start
 * directory gives an empty list.
 */
using System.Collections.Generic;
using System.IO;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public class FileEnumerator
    {
        public FileEnumerator()
        {
        }

        public List<string> GetFilePaths(string startDir)
        {
            List<string> res = new List<string>();
            fillFileList(startDir, res);
            return res;
        }

        void fillFileList(string dir, List<string> list)
        {
            if (dir != null && Directory.Exists(dir))
            {
                // A directory's own files are added before those of its subdirectories, which are
                // then walked one by one.
                string[] files = Directory.GetFiles(dir);
                list.AddRange(files);

                string[] subDirs = Directory.GetDirectories(dir);
                foreach (var sub in subDirs)
                    fillFileList(sub, list);
            }
        }
    }
}
