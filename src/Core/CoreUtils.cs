using System.Diagnostics;
using System.IO;

namespace Core
{
    public class CoreUtils
    {
        public static void OpenURL(string url)
        {
            Process.Start(url);
        }
        /// <summary>
        /// Creates a randomly named file that is deleted on close. A missing directory or any
        /// exception gives false.
        /// </summary>
        public static bool IsDirectoryWritable(string dirPath)
        {

            try
            {
                if (Directory.Exists(dirPath))
                {
                    using (FileStream fs = File.Create(
                           Path.Combine(dirPath, Path.GetRandomFileName()),
                           1, FileOptions.DeleteOnClose))
                    { }
                    return true;
                }
                else return false;
            }
            catch { return false; }
        }
    }
}
