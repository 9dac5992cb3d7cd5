using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// File helpers taking a folder and a file name. Errors other than the documented cases throw.
    /// </summary>
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>File names (without the folder) matching pattern, sorted ordinal; empty when the folder is missing.</summary>
        public static string[] List(string folder, string pattern)
        {
            if (!Directory.Exists(folder))
            {
                return Array.Empty<string>();
            }
            string[] names = Directory.GetFiles(folder, pattern);
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = Path.GetFileName(names[i]);
            }
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>Writes a temporary file in the same folder, then moves it over the target.</summary>
        public static void WriteAtomic(string folder, string name, string text)
        {
            string target = Path.Combine(folder, name);
            string temp = Path.Combine(folder, "." + name + "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(temp, text);
            try
            {
                File.Move(temp, target, true);
            }
            catch
            {
                File.Delete(temp);
                throw;
            }
        }

        /// <summary>Deletes the file; no error when it is missing.</summary>
        public static void Delete(string folder, string name)
        {
            string target = Path.Combine(folder, name);
            if (File.Exists(target))
            {
                File.Delete(target);
            }
        }
    }
}
