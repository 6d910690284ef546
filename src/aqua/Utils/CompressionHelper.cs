using System;
using System.IO;
using System.IO.Compression;

namespace aqua.Utils
{
    /// <summary>
    /// Zip helpers for the executor: a test arrives as a zip and its results leave as one.
    /// </summary>
    public class CompressionHelper
    {
        public static void ExpandFilesFromZip(String folder, byte[] data)
        {
            using (ZipArchive archive = new ZipArchive(new MemoryStream(data)))
            {
                archive.ExtractToDirectory(folder);
            }
        }

        /// <summary>
        /// Zips every file under folder, subfolders included, with paths relative to folder.
        /// </summary>
        public static byte[] CompressAllFiles(String folder)
        {
            String baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            MemoryStream stream = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (String file in Directory.GetFiles(baseFull, "*", SearchOption.AllDirectories))
                {
                    archive.CreateEntryFromFile(file, file.Substring(baseFull.Length).Replace(Path.DirectorySeparatorChar, '/'));
                }
            }
            return stream.ToArray();
        }
    }
}
