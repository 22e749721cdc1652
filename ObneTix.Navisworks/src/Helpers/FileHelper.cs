using System.IO;
using System.Text;

namespace ObneTix.Navisworks.Helpers
{
    /// <summary>
    /// Provides methods to write data to a file in a specified directory.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// Always writes under the fixed folder, creating it if needed. Without append, or if the
        /// file is missing, the file is created or overwritten. Returns the file's full path.
        /// </summary>
        public static string WriteToFile(string fileName, StringBuilder content, bool append = false)
        {
            string path = @"C:\CustomDirectory";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            string fullPath = Path.Combine(path, fileName);
            
            if (append && File.Exists(fullPath))
            {
                File.AppendAllText(fullPath, content.ToString());
            }
            else
            {
                File.WriteAllText(fullPath, content.ToString());
            }
            return fullPath;
        }
    }
}
