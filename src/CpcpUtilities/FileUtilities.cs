namespace CpcpUtilities
{
    using System;
    using System.IO;

    /// <summary>
    /// Support for file I/O.
    /// </summary>
    internal class FileUtilities
    {
        /// <summary>
        /// Outcome of CheckFileAccess. Failures are reported as exceptions, not as enum values.
        /// </summary>
        public enum FileAccessStatus
        {
            PRE_EXISTING,           // File already existed.
            CREATED_NEW             // File was created.
        }

        /// <summary>
        /// This function determines if the destination file already exists, otherwise the destination directory is tested for write access.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when the directory of the requested file does not exist.</exception>
        /// <param name="filePathAndName"></param>
        /// <returns>Whether the file already existed or was created.</returns>
        public static FileAccessStatus CheckFileAccess(string filePathAndName)
        {
            FileStream writeStream;
            FileAccessStatus fileStatus = FileAccessStatus.PRE_EXISTING;

            // A side effect is that a missing file is left behind as an empty file.
            if (!File.Exists(filePathAndName))
            {
                // Make sure the destination directory exists
                string path = Path.GetDirectoryName(filePathAndName);
                // An empty directory part means a bare file name, which is resolved against the
                // current directory.
                if (path != string.Empty && !Directory.Exists(path))
                {
                    throw new ArgumentException("Specified file path does not exist.");
                }

                writeStream = File.Create(filePathAndName);
                writeStream.Close();
                fileStatus = FileAccessStatus.CREATED_NEW;
            }

            // Check for write access
            writeStream = File.Open(filePathAndName, FileMode.Append);
            writeStream.Close();
            return fileStatus;
        }
    }
}
