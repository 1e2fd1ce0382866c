/*
 * Exception-handling wrappers and file-system helpers. ExceptionUtil runs a delegate and turns a
 * thrown exception into a default value: Try logs it through Log.Exception, and JustTry discards
 * it. Most FileUtil methods follow the same pattern, catching any exception, logging it and
 * reporting failure through the return value (false, null or a marker string) instead of throwing.
 * CreateArchiveFromSelectedFiles stages files in a temporary folder and zips it through
 * ArchieveDirectory. GetTextWriter hands out an open writer that the caller must later release,
 * for example with CloseTextWriter.
 */
namespace Zalmevan.Common.Utils
{
    public class ExceptionUtil
    {
        /// <summary>
        /// This function is use to create and execute try-catch block
        /// </summary>
        /// <typeparam name="T">Return type of Func object</typeparam>
        /// <param name="func">Logic that need to execute under try-catch block</param>
        /// <param name="defaultValue"> Default value that got return when exception is occurred</param>
        /// <returns>Return return object of func object else return default value. </returns>
        public static T? Try<T>(Func<T?> func, T? defaultValue = default)
        {
            try
            {
                return func();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return defaultValue;
            }
        }
        /// <summary>
        /// In the Action form exceptions are logged and swallowed, so the caller gets no signal
        /// that func failed.
        /// </summary>
        public static void Try(Action func)
        {
            try
            {
                func();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Works like Try, but the exception is discarded without logging, so a failure leaves no
        /// trace except the default value.
        /// </summary>
        public static T? JustTry<T>(Func<T?> func, T? defaultValue = default)
        {
            try
            {
                return func();
            }
            catch
            {
                return defaultValue;
            }
        }
        public static void JustTry(Action func)
        {
            try
            {
                func();
            }
            catch { }
        }
        public static void ThrowException(string message)
        {
            throw new DroidException(message);
        }
    }

    public class DroidException : Exception
    {
        public DroidException() { }
        public DroidException(string message) : base(message) { }
    }
    public static class FileUtil
    {
        /// <summary>
        /// Prefix for the staging folders that CreateArchiveFromSelectedFiles creates under the
        /// application base directory.
        /// </summary>
        private static readonly string _tempFileNamePrefix = "temp_";

        /// <summary>
        /// Write text to file using streamwriter
        /// </summary>
        /// <param name="pathToFile">Path to file. Use Path tuple to have relative path</param>
        /// <param name="text">Text to append</param>
        /// <param name="isAppend">whether to append or replace</param>
        /// <returns>returns true or false status of operation</returns>
        public static bool WriteText(string pathToFile, string text, bool isAppend = true)
        {
            try
            {
                // Creates an empty file when it is missing and closes the handle at once.
                // File.Create opens without sharing, so an open handle would stop the StreamWriter
                // below from opening the same path.
                if (!File.Exists(pathToFile))
                {
                    var fs = File.Create(pathToFile);
                    fs.Close();
                }

                // With isAppend true the text is added after existing content; with false the file
                // is truncated. WriteLine adds a line terminator after the text.
                TextWriter writer = new StreamWriter(pathToFile, isAppend);

                writer.WriteLine(text);
                writer.Close();
            }
            catch (Exception e)
            {
                // Any failure, such as a missing directory or denied access, is logged with the
                // path and reported as false.
                Log.Exception(e, pathToFile);
                return false;
            }
            // Reached only when the write completed without an exception.
            return true;
        }

        /// <summary>
        /// The returned writer is open and owned by the caller, who must close it (CloseTextWriter
        /// does so) to flush buffered text. Null means opening failed and was logged.
        /// </summary>
        public static TextWriter? GetTextWriter(string pathToFile, bool isAppend = true)
        {
            try
            {
                if (!File.Exists(pathToFile))
                {
                    var fs = File.Create(pathToFile);
                    fs.Close();
                }

                TextWriter writer = new StreamWriter(pathToFile, isAppend);
                return writer;
            }
            catch (Exception e)
            {
                Log.Exception(e, pathToFile);
            }
            return null;
        }

        /// <summary>
        /// Returns false, after logging, only when Close throws.
        /// </summary>
        public static bool CloseTextWriter(TextWriter textWriter)
        {
            try
            {
                textWriter.Close();
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return false;
        }


        /// <summary>
        /// Bulk Write text to file using streamwriter
        /// </summary>
        /// <param name="pathToFile">Path to file. Use Path tuple to have relative path</param>
        /// <param name="text">List of text</param>
        /// <param name="isAppend">whether to append or replace</param>
        /// <returns>returns true or false status of operation</returns>
        public static bool WriteBulkText(string pathToFile, List<string> text, bool isAppend = true)
        {
            try
            {
                if (!File.Exists(pathToFile))
                {
                    var fs = File.Create(pathToFile);
                    fs.Close();
                }

                TextWriter writer = new StreamWriter(pathToFile, isAppend);
                // Each item becomes its own line. An empty list writes nothing but still creates
                // the file, and truncates it when isAppend is false.
                foreach (var item in text)
                {
                    writer.WriteLine(item);
                }
                writer.Close();
            }
            catch (Exception e)
            {
                Log.Exception(e, pathToFile);
                return false;
            }
            // As with WriteText, true is returned only when the write succeeded.
            return true;
        }


        /// <summary>
        /// Delete the given file if file exists
        /// </summary>
        /// <param name="pathToFile">Path to file</param>
        /// <returns>returns true or false status of operation</returns>
        public static bool DeleteFile(string pathToFile)
        {
            try
            {
                // False is returned both when the file wasn't there and when the delete threw.
                if (File.Exists(pathToFile))
                {
                    File.Delete(pathToFile);
                    return true;
                }

            }
            catch (Exception e)
            {
                Log.Exception(e, pathToFile);
            }
            return false;
        }
        /// <summary>
        /// Splits on every invalid file-name character plus the comma and rejoins with underscores,
        /// so each such character becomes "_". For example "a,b" gives "a_b", and "a,,b" gives
        /// "a__b".
        /// </summary>
        public static string ToSafeFileNames(this string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars().Concat(new char[] { ',' }).ToArray();
            var result = string.Join("_", fileName.Split(invalidChars));
            return result;
        }
        public static bool CopyFile(string pathToSourceFile, string pathToTargetFile)
        {
            try
            {
                const int BufferSize = 65536;

                // FileShare.ReadWrite lets the source be read while another process still has it
                // open for writing.
                using (var fileStream = new FileStream(pathToSourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    string? targetDirectory = Path.GetDirectoryName(pathToTargetFile);
                    if (targetDirectory != null) Directory.CreateDirectory(targetDirectory);
                    // FileMode.Create overwrites an existing target. The target's parent directory
                    // is created first when the path has one.
                    using (var outputStream = new FileStream(pathToTargetFile, FileMode.Create))
                    {
                        var buffer = new byte[BufferSize];
                        int bytesRead;
                        // Copies in 64 KB chunks until Read returns 0 at end of stream, writing
                        // only bytesRead bytes so the final short chunk isn't padded.
                        while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            outputStream.Write(buffer, 0, bytesRead);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(pathToSourceFile, pathToTargetFile));
            }
            return false;
        }

        /// <summary>
        /// Treats the input as a byte count, divides by 1024 per unit and rounds to two decimals in
        /// the current culture. For example 1536 gives "1.5 KB" and 5242880 gives "5 MB". Values
        /// under 1 KB still show in KB, so 512 gives "0.5 KB", and 1024 MB or more is shown in GB.
        /// </summary>
        public static string GetFileSystemSizeAsString(double fileSystemSize)
        {
            try
            {
                double kb = fileSystemSize / 1024;
                if (kb < 1024) return $"{(Math.Round(kb, 2))} KB";
                double mb = kb / 1024;
                if (mb < 1024) return $"{Math.Round(mb, 2)} MB";

                double gb = mb / 1024;
                return $"{Math.Round(gb, 2)} GB";
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return "-ERR-";
            }
        }
        /// <summary>
        /// Returns the MD5 digest of the file content as 32 uppercase hex characters, with
        /// BitConverter's dashes removed, reading through a 100000-byte buffer. It returns null
        /// after a logged failure, such as a missing file.
        /// </summary>
        public static string? GetFileChecksum(string filePath)
        {
            try
            {
                using (var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                {
                    using (var stream = new BufferedStream(File.OpenRead(filePath), 100000))
                    {
                        byte[] checksum = md5.ComputeHash(stream);
                        return BitConverter.ToString(checksum).Replace("-", String.Empty);
                    }
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }
        /// <summary>
        /// Reads from the stream's current position to its end in 16 KB chunks and returns the
        /// bytes. The input is neither rewound nor closed, and exceptions propagate.
        /// </summary>
        public static byte[] StreamToBytes(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        public static bool IsUnderLocation(string parentPath, string childPath)
        {
            // The trailing separator makes Uri treat the parent as a directory, so IsBaseOf tests
            // its contents rather than its containing folder. GetFullPath first resolves relative
            // paths and ".." segments against the current directory.
            var parentUri = new Uri(Path.GetFullPath(parentPath) + Path.DirectorySeparatorChar);
            var childUri = new Uri(Path.GetFullPath(childPath));
            return parentUri.IsBaseOf(childUri);
        }

        public static bool ArchieveDirectory(string folder, string destfileName)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    // CreateFromDirectory throws if the destination already exists, so an old
                    // archive is removed first. The zip holds the folder's contents without the
                    // folder itself as a root entry.
                    if (File.Exists(destfileName))
                    {
                        File.Delete(destfileName);
                    }
                    System.IO.Compression.ZipFile.CreateFromDirectory(folder, destfileName);
                }
                else
                {
                    // This is caught below, so a missing folder is logged and returns false like
                    // any other failure.
                    throw new DirectoryNotFoundException(folder);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        public static bool CreateArchiveFromSelectedFiles(string[] files, string destfileName)
        {
            try
            {
                var tempDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{_tempFileNamePrefix}{RandomUtil.GuidAsString()}");
                if (Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory);
                }
                Directory.CreateDirectory(tempDirectory);


                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    // Files are flattened to their names, so two sources with the same name end up
                    // as one entry, the later copy replacing the earlier because overwrite is
                    // true.
                    File.Copy(file, Path.Combine(tempDirectory, fileInfo.Name), true);
                }

                var result = ArchieveDirectory(tempDirectory, destfileName);
                // The staging folder is removed recursively after zipping. The result of
                // ArchieveDirectory, which logs its own failures, is passed through.
                Directory.Delete(tempDirectory, true);

                return result;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}
