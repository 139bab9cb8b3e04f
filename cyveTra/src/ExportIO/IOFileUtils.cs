/*
 * Packs a folder into a gzip-compressed tar archive named after it, unpacks such an archive into a
 * folder of the same name, and gzip-compresses a byte array behind an uncompressed prefix.
 * UnZipFile relies on deleteFolder to empty an existing target folder before extracting into it.
 */
using System;
using System.IO;
using System.IO.Compression;


namespace ExportIO
{
    public class IOFileUtils
    {
        /// <summary>
        /// Works like DoZipFile, but sets statusCode to true once the archive is written; if any
        /// step throws, statusCode keeps the caller's value.
        /// </summary>
        public static string CompressZipFile(string folderPath, ref bool statusCode)
        {
            string zipFile = folderPath + ".tar.gz";
            Console.WriteLine("folder path = " + folderPath);
            Console.WriteLine("zipFile path = " + zipFile);
            // An existing archive is deleted first, so File.Create starts from an empty file.
            if (System.IO.File.Exists(zipFile))
            {
                System.IO.File.Delete(zipFile);
            }
            using (var gzs = new GZipStream(File.Create(zipFile), CompressionLevel.Optimal))
            {
                // With includeBaseDirectory false, entries are stored relative to folderPath, so
                // the folder's own name is not in the archive.
                System.Formats.Tar.TarFile.CreateFromDirectory(folderPath, gzs, false);
            }
            statusCode = true;
            return zipFile;
        }


        public static string DoZipFile(string folderPath)
        {
            string zipFile = folderPath + ".tar.gz";
            Console.WriteLine("folder path = " + folderPath);
            Console.WriteLine("zipFile path = " + zipFile);
            if (System.IO.File.Exists(zipFile))
            {
                System.IO.File.Delete(zipFile);
            }
            using (var gzs = new GZipStream(File.Create(zipFile), CompressionLevel.Optimal))
            {
                System.Formats.Tar.TarFile.CreateFromDirectory(folderPath, gzs, false);
            }

            return zipFile;
        }

        /// <summary>
        /// Strips every ".tar.gz" from the name. It empties an existing folder but keeps the folder
        /// itself, then extracts the archive into it.
        /// </summary>
        public static string UnZipFile(string zipFileName)
        {
            string folderName = zipFileName;
            string tempInputFile = zipFileName;
            folderName = folderName.Replace(".tar.gz", "");
            tempInputFile.Replace(".tar.gz", "Temp");
            if (System.IO.Directory.Exists(folderName)) {
                deleteFolder(folderName);
            }
            // Creates the folder if it was missing; an existing one was emptied above, so
            // extraction with overwriteFiles false does not run into files left from earlier runs.
            System.IO.Directory.CreateDirectory(folderName);
            using (var gzs = new GZipStream(File.OpenRead(zipFileName), CompressionMode.Decompress))
            {
                System.Formats.Tar.TarFile.ExtractToDirectory(gzs, folderName, false);
            }

            return folderName;
        }

        /// <summary>
        /// Writes the first offset bytes into the result unchanged and gzip-compresses only the
        /// rest, so offset must lie between 0 and inputData.Length. Disposing the buffered stream
        /// flushes the compressed data before ToArray, which still works on a closed MemoryStream.
        /// </summary>
        public static byte[] Compress(byte[] inputData, int offset)
        {
            if (inputData == null)
            {
                throw new ArgumentNullException("inputData must be non-null");
            }
            using (var compressIntoMs = new MemoryStream())
            {
                using (var gzs = new BufferedStream(new GZipStream(compressIntoMs,
                     CompressionMode.Compress)))
                {
                    compressIntoMs.Write(inputData, 0, offset);
                    gzs.Write(inputData, offset, inputData.Length- offset);
                }
                return compressIntoMs.ToArray();
            }
        }

        /// <summary>
        /// Deletes every file and, recursively, every subdirectory inside FolderName, but keeps
        /// FolderName itself.
        /// </summary>
        static void deleteFolder(string FolderName)
        {
            DirectoryInfo dir = new DirectoryInfo(FolderName);

            foreach (FileInfo fi in dir.GetFiles())
            {
             fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                di.Delete(true);
            }
        }
    }
}
