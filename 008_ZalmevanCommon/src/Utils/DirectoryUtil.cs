/*
 * Static file-system helpers for creating, copying, measuring, zipping and deleting directories
 * and files, and for tidying path strings. The public copy methods create the destination and then
 * hand off to private recursive walkers, which copy one directory's files before descending into
 * its subfolders. A failed file copy is logged and skipped, while a failure listing a directory is
 * logged, rethrown, and turned into false by the public wrapper. Most other methods log through
 * Log and report failure as false, -1 or a fallback value instead of throwing. Sizes of compressed
 * files come from two native Windows calls.
 */
using System.IO.Compression;
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using Zalmevan.Common.Extensions;
using Directory = System.IO.Directory;
using File = System.IO.File;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Polly;
using Path = System.IO.Path;

namespace Zalmevan.Common.Utils;

public class DirectoryUtil
{
	/// <summary>
	/// Returns true only when this call created the directory; an existing directory gives false,
	/// and errors from CreateDirectory propagate.
	/// </summary>
	public static bool CreateDirectoryIfNotExist(string DirName)
	{
		if (Directory.Exists(DirName)) return false;
		Directory.CreateDirectory(DirName);
		return true;
	}

	/// <summary>
	/// Each source file's FullName is matched against excludedFiles with List.Contains, which is
	/// exact and case-sensitive, so entries must be written as absolute paths in the same form.
	/// Returns false only when a directory listing fails; individual file copy failures are logged
	/// and the result is still true.
	/// </summary>
	public static bool CopyDirectoriesWithExcludingFiles(string sourcePath, string destinationPath, List<String> excludedFiles)
	{
		try
		{
			if (!Directory.Exists(destinationPath)) Directory.CreateDirectory(destinationPath);
			CopyFilesRecursivelyWithExcludingFiles(new DirectoryInfo(sourcePath), new DirectoryInfo(destinationPath), excludedFiles);
			return true;
		}
		catch (Exception exception)
		{
			Log.Exception(exception, Log.GetParamInfo(sourcePath, destinationPath));
			return false;
		}
	}

	/// <summary>
	/// Copies the whole tree, overwriting files that already exist at the destination; returns true
	/// even if some files failed to copy, because those failures are only logged.
	/// </summary>
	public static bool CopyDirectories(string sourcePath, string destinationPath)
	{
		try
		{
			if (!Directory.Exists(destinationPath)) Directory.CreateDirectory(destinationPath);
			CopyFilesRecursively(new DirectoryInfo(sourcePath), new DirectoryInfo(destinationPath));
			return true;
		}
		catch (Exception exception)
		{
			Log.Exception(exception, Log.GetParamInfo(sourcePath, destinationPath));
			return false;
		}
	}

	/// <summary>
	/// Depth-first: copies this level's files, then recurses into each subfolder under the same
	/// name beneath target, passing the unchanged exclusion list to every level.
	/// </summary>
	private static void CopyFilesRecursivelyWithExcludingFiles(DirectoryInfo source, DirectoryInfo target, List<String> excludedFiles)
	{
		try
		{
			if (!target.Exists)
			{
				Directory.CreateDirectory(target.FullName);
			}

			foreach (FileInfo fi in source.GetFiles())
			{
				if (!excludedFiles.Contains(fi.FullName))
				{
					try
					{
						string targetpath = Path.Combine(target.FullName, fi.Name);
						// Overwrite is true, so existing target files are replaced; a per-file
						// failure is logged and the loop moves on to the next file.
						fi.CopyTo(targetpath, true);
					}
					catch (Exception e)
					{
						Log.TrackException(e, "target:" + target.FullName + " source:" + fi.Name);
					}
				}
			}

			foreach (DirectoryInfo srcSubDir in source.GetDirectories())
			{
				string targetpath = Path.Combine(target.FullName, srcSubDir.Name);
				DirectoryInfo targetSubDir = new DirectoryInfo(targetpath);
				CopyFilesRecursivelyWithExcludingFiles(srcSubDir, targetSubDir, excludedFiles);
			}
		}
		catch (Exception e)
		{
			Log.Exception(e, "s:" + source.Name + " t:" + target.Name);
			// Rethrowing makes every enclosing recursion level log again, and the public wrapper
			// then returns false.
			throw;
		}
	}

	/// <summary>
	/// Same walk as CopyFilesRecursivelyWithExcludingFiles, without the exclusion check.
	/// </summary>
	private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
	{
		try
		{
			if (!target.Exists)
			{
				Directory.CreateDirectory(target.FullName);
			}

			foreach (FileInfo fi in source.GetFiles())
			{
				try
				{
					string targetpath = Path.Combine(target.FullName, fi.Name);
					fi.CopyTo(targetpath, true);
				}
				catch (Exception e)
				{
					Log.TrackException(e, "target:" + target.FullName + " source:" + fi.Name);
				}
			}

			foreach (DirectoryInfo srcSubDir in source.GetDirectories())
			{
				string targetpath = Path.Combine(target.FullName, srcSubDir.Name);
				DirectoryInfo targetSubDir = new DirectoryInfo(targetpath);
				CopyFilesRecursively(srcSubDir, targetSubDir);
			}
		}
		catch (Exception e)
		{
			Log.Exception(e, "s:" + source.Name + " t:" + target.Name);
			throw;
		}
	}

	public static string ToSafeDirectoryName(string directoryName)
	{
		// Splits on every invalid path character plus extra punctuation, including '.', ',' and
		// '&', then rejoins with underscores, so each such character becomes one '_': "a.b/c"
		// becomes "a_b_c" and "a..b" becomes "a__b". Null input throws.
		return string.Join("_", directoryName.Split(Path.GetInvalidPathChars().Concat(new[] { ':', '*', '?', '/', '\\', '|', '<', '>', ',', '.', '\'', '&', '"' }).ToArray()));
	}

	public static bool IsSafeDirectoryName(string directoryName)
	{
		// Checks only Path.GetInvalidPathChars, a smaller set than ToSafeDirectoryName replaces,
		// so a name containing ':' or '.' passes here but would still be altered by
		// ToSafeDirectoryName.
		if (directoryName.IndexOfAny(Path.GetInvalidPathChars()) < 0) return true;
		return false;
	}

	/// <summary>
	/// Check if the directory exists and can create a temp file and delete it.
	/// </summary>
	public static bool HasAccessToPath(string path)
	{
		try
		{
			// Creates a randomly named file with a one-byte buffer and DeleteOnClose, so the file
			// is removed when the using block disposes the handle. Any failure, including a
			// missing directory, gives false.
			using (System.IO.File.Create(
				       Path.Combine(path, Path.GetRandomFileName()),
				       1,
				       System.IO.FileOptions.DeleteOnClose))
			{
			}

			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Creates the path when it is absent. True means it existed or was created; false means
	/// creation threw.
	/// </summary>
	public static bool HasPathExists(string path)
	{
		try
		{
			if (Directory.Exists(path))
			{
				return true;
			}

			Directory.CreateDirectory(path);
			return true;
		}
		catch (Exception e)
		{
			return false;
		}
	}

	/// <summary>
	/// Remove empty sub-folders.
	/// </summary>
	/// <param name="dir"></param>
	public static void DeleteEmptySubFolders(string dir)
	{
		try
		{
			try
			{
				// Children are handled first, so a folder that becomes empty once its empty
				// subfolders are removed is then deleted too. The starting directory is also
				// deleted if it ends up empty. Errors are logged and never thrown.
				foreach (string subFolder in Directory.EnumerateDirectories(dir))
				{
					DeleteEmptySubFolders(subFolder);
				}

				var entries = Directory.EnumerateFileSystemEntries(dir);
				if (!entries.Any())
				{
					try
					{
						Directory.Delete(dir);
					}
					catch (UnauthorizedAccessException ex)
					{
						Log.Exception(ex, dir);
					}
					catch (DirectoryNotFoundException ex)
					{
						Log.Exception(ex, dir);
					}
				}
			}
			catch (UnauthorizedAccessException ex)
			{
				Log.Exception(ex, dir);
			}
		}
		catch (Exception ex)
		{
			Log.Exception(ex, dir);
		}
	}


	/// <summary>
	/// Checks whether the directory if empty. If empty delete. Else return false.
	/// </summary>
	public static bool DeleteIfEmpty(string path)
	{
		try
		{
			// A missing folder gives false with an info log rather than an exception.
			if (!Directory.Exists(path))
			{
				Log.Info("Folder not exist: " + path);
				return false;
			}

			var dir = new DirectoryInfo(path);
			// Files and folders both count, so any single entry keeps the folder.
			var isAnyFolders = Directory.EnumerateFileSystemEntries(path).Any();
			if (isAnyFolders)
			{
				Log.Info("Folder is not empty: " + path);
				return false;
			}

			Directory.Delete(path);
			return true;
		}
		catch (Exception e)
		{
			Log.Exception(e, path);
		}

		return false;
	}


	/// <summary>
	/// Checks whether the directory if empty and return bool.
	/// </summary>
	public static bool IsEmpty(string path)
	{
		// Unlike DeleteIfEmpty, nothing is caught here, so a missing or unreadable path throws
		// instead of returning a value.
		var dir = new DirectoryInfo(path);
		var isAnyFolders = Directory.EnumerateFileSystemEntries(path).Any();
		if (isAnyFolders)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Attempts to delete a directory, with retry logic and exponential backoff for handling exceptions. In the event of an exception, the function logs the error message and returns false (with catchException false it throws instead). Returns false if the "path" has a length of 8 chars or less. 
	/// </summary>
	/// <param name="path"></param>
	/// <param name="maxRetryCount"></param>
	/// <returns></returns>
	public static bool DeleteDirectoryWithRetry(string path, int maxRetryCount = 3, bool deleteContentAlone = false, bool catchException = true)
	{
		try
		{
			// Refuses short paths: "C:\Temp" (7 chars) is rejected, while "C:\Temp\a1" (10 chars)
			// proceeds. A null path skips this check.
			if (path != null && path.Length <= 8)
			{
				Log.Warn("Path with less than 8 chars can't be deleted. path:" + path);
				return false;
			}

			// After each failure Polly waits 2^attempt seconds before retrying. With maxRetryCount
			// 3 the waits are 2, 4 and 8 seconds, giving up to four attempts over about 14
			// seconds. The retry log shows a message only for IOException; other exception types
			// log an empty suffix.
			var retryPolicy = Policy.Handle<Exception>()
				.WaitAndRetry(maxRetryCount, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
					onRetry: (exception, timeSpan, context) => { Log.Info("Retrying File Deletion... " + (exception as System.IO.IOException)?.Message); });
			// Both steps run again on every attempt. With deleteContentAlone the tree is removed
			// and an empty directory is recreated at the same path, so the net effect is emptying
			// it. Because Exists is checked again, a retry after a partly completed delete does
			// not fail on an already missing directory.
			retryPolicy.Execute(() =>
			{
				if (Directory.Exists(path)) Directory.Delete(path, true);
				if (deleteContentAlone) Directory.CreateDirectory(path);
			});
		}
		catch (Exception exception) when (catchException)
		{
			Log.Exception(exception, "path : " + path, false);
			if (!catchException) throw;
			return false;
		}

		return true;
	}

	/// <summary>
	/// Checks for old files in given directory and its subdirectories based on file timeSpan and recursive parameter. Deletes the old files found by file time.
	/// </summary>
	/// <param name="directoryPath"></param>
	/// <param name="timeSpan"></param>
	/// <param name="recursive"></param>
	/// <returns> Returns the number of files deleted, or -1 if the path has a length of 8 chars or less.</returns>
	public static int DeleteOldFiles(string directoryPath, TimeSpan timeSpan, bool recursive = false)
	{
		int deletedFilesCount = 0;
		try
		{
			// Uses the same 8-character guard as DeleteDirectoryWithRetry, but signals refusal
			// with -1 so the caller can tell it apart from a count of zero.
			if (directoryPath != null && directoryPath.Length <= 8)
			{
				Log.Warn("Path with less than 8 chars can't be deleted. path:" + directoryPath);
				return -1;
			}

			if (!Directory.Exists(directoryPath))
			{
				Log.Info("Directory '" + directoryPath + "' not found.");
				return 0;
			}

			string[] files = Directory.GetFiles(directoryPath);
			foreach (var file in files)
			{
				try
				{
					FileInfo f = new FileInfo(file);
					// Local times on both sides. With a timeSpan of 7 days, a run at noon deletes
					// files last written before noon seven days earlier. Per-file failures are
					// logged and skipped.
					if (f.LastWriteTime < DateTime.Now.Add(-timeSpan))
					{
						Log.Enabled($"Deleting file {f.Name} as last modified time is {f.LastWriteTime}");
						f.Delete();
						deletedFilesCount++;
					}
				}
				catch (Exception e)
				{
					Log.Exception(e, $"dir:{directoryPath}, file:{file}, duration:{timeSpan}");
				}
			}

			// Only files are deleted; subfolders stay even if they end up empty. Each child path
			// is longer than its parent, so once the parent passes the length guard a child call
			// never returns -1.
			if (recursive)
			{
				DirectoryInfo di = new DirectoryInfo(directoryPath);
				DirectoryInfo[] directories = di.GetDirectories();
				foreach (var directory in directories)
				{
					deletedFilesCount += DeleteOldFiles(directory.FullName, timeSpan, true);
				}
			}
		}
		catch (Exception e)
		{
			Log.Exception(e, $"dir:{directoryPath}, duration:{timeSpan}");
		}

		// Every recursion level logs its own running total, which includes the counts from its
		// subfolders.
		if (deletedFilesCount > 0) Log.Info($"Deleted {deletedFilesCount} files under '{directoryPath}'");
		return deletedFilesCount;
	}
	
	public static long GetDirectorySize(string dirPath)
	{
		// Returns bytes summed over the whole tree.
		return DirSize(new DirectoryInfo(dirPath));
	}

	/// <summary>
	/// If a folder cannot be read, the exception is logged and only what was summed before the
	/// failure is returned, so the total may undercount without throwing.
	/// </summary>
	private static long DirSize(DirectoryInfo d)
	{
		long size = 0;
		try
		{
			FileInfo[] fis = d.GetFiles();
			foreach (FileInfo fi in fis)
			{
				// Compressed files are counted by their allocated on-disk size; all other files by
				// their logical Length.
				size += (fi.Attributes & FileAttributes.Compressed) == FileAttributes.Compressed
					? GetCompressedFileSize(fi)
					: fi.Length;
			}

			DirectoryInfo[] dis = d.GetDirectories();
			foreach (DirectoryInfo di in dis)
			{
				size += DirSize(di);
			}
		}
		catch (Exception e)
		{
			Log.Exception(e);
		}

		return size;
	}
	
	/// <summary>
	/// Native Windows import: the return value is the low 32 bits of the compressed size, and the
	/// high 32 bits are written to lpFileSizeHigh.
	/// </summary>
	[DllImport("kernel32.dll")]
	static extern uint GetCompressedFileSizeW([In, MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
		[Out, MarshalAs(UnmanagedType.U4)] out uint lpFileSizeHigh);

	[DllImport("kernel32.dll", SetLastError = true, PreserveSig = true)]
	static extern int GetDiskFreeSpaceW([In, MarshalAs(UnmanagedType.LPWStr)] string lpRootPathName,
		out uint lpSectorsPerCluster, out uint lpBytesPerSector, out uint lpNumberOfFreeClusters,
		out uint lpTotalNumberOfClusters);

	private static long GetCompressedFileSize(FileInfo fileObject)
	{
		try
		{
			uint sectorsInCluster, bytesInSector, b;
			// b receives both the free and the total cluster counts, and both are discarded; only
			// sectors per cluster and bytes per sector are used. A zero result means the call
			// failed.
			int result = GetDiskFreeSpaceW(fileObject.Directory.Root.FullName, out sectorsInCluster, out bytesInSector, out b,
				out b);
			if (result == 0) throw new Exception("Unable to compute file size as result=0.");

			uint clusterSize = sectorsInCluster * bytesInSector;
			uint hosize, losize = GetCompressedFileSizeW(fileObject.FullName, out hosize);
			// Joins the high and low halves into one 64-bit size.
			long size = ((long) hosize << 32) | losize;
			// Rounds up to a whole cluster: with 4096-byte clusters, 5000 bytes becomes ((5000 +
			// 4095) / 4096) * 4096 = 8192.
			return ((size + clusterSize - 1) / clusterSize) * clusterSize;
		}
		catch (Exception e)
		{
			Log.Error(fileObject.FullName + " - " + e.Message);
			// Any failure falls back to the logical length, so the size sum still gets a value.
			return fileObject.Length;
		}
	}
	
	
	/// <summary>
	/// Converts base 64 string to a file and returns if it was successful.
	/// </summary>
	/// <param name="base64String"></param>
	/// <param name="exportLocation"></param>
	/// <param name="overWriteOldFile"></param>
	/// <returns></returns>
	public static bool ConvertBase64ToFile(string base64String, string exportLocation, bool overWriteOldFile = true)
	{
		// With overWriteOldFile false, FileMode.CreateNew makes an existing file an error. That
		// case and an invalid base64 string both end in false.
		try
		{
			//Convert Base64 Encoded string to Byte Array.
			byte[] imageBytes = Convert.FromBase64String(base64String);

			//Write Byte Array to Image File.
			using (var imageFile = new FileStream(exportLocation, overWriteOldFile ? FileMode.Create : FileMode.CreateNew))
			{
				imageFile.Write(imageBytes, 0, imageBytes.Length);
			}

			Log.Info("ConvertBase64ToFile conversion complete. File saved at: " + exportLocation);
			return true;
		}
		catch (Exception e)
		{
			Log.Exception(e);
			return false;
		}
	}

	/// <summary>
	/// Deletes all the files in a directory, returns false if that directory doesn't exist.
	/// </summary>
	/// <param name="directoryPath">the path to the directory</param>
	/// <param name="deleteSubDirectory">when this flag is set to true, all the sub-directories inside the directory will also be delete</param>
	/// <returns></returns>
	public static bool DeleteFilesInDirectory(string directoryPath, bool deleteSubDirectory = false)
	{
		// With deleteSubDirectory the search covers all nested folders, but only files are removed
		// and the folders remain. Nothing is caught, so a failing File.Delete throws and leaves
		// the earlier files already deleted.
		if (Directory.Exists(directoryPath))
		{
			// Delete all the files from the directory
			string[] files = deleteSubDirectory ? Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories) : Directory.GetFiles(directoryPath);
			foreach (var file in files)
			{
				File.Delete(file);
			}

			return true;
		}

		return false;
	}

	public static string GetParentDirectory(string directoryPath)
	{
		// A path ending in a separator would otherwise give itself as its parent. When GetParent
		// returns null, an error is logged and an empty string is returned.
		directoryPath = RemoveEndDirectorySeparatorChar(directoryPath);
		var directory = Directory.GetParent(directoryPath)?.FullName;
		if (directory != null)
		{
			return directory;
		}

		Log.Error("Path:" + directoryPath + " doesn't have a parent path");
		return String.Empty;
	}

	public static string GetFileName(string path)
	{
		// Without trimming, "dir/sub/" would give an empty name; after trimming it gives "sub".
		path = RemoveEndDirectorySeparatorChar(path);
		return System.IO.Path.GetFileName(path);
	}

	public static string RemoveEndDirectorySeparatorChar(string path)
	{
		// Only the platform's DirectorySeparatorChar is trimmed, including repeated trailing
		// copies. AltDirectorySeparatorChar is left in place, and null input throws.
		if (path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
		{
			path = path.TrimEnd(System.IO.Path.DirectorySeparatorChar);
		}

		return path;
	}

	/// <summary>
	/// The first argument is the directory to zip and the second is the zip file path, as
	/// CreateFromDirectory expects. Without overwriteOldZipFile, an existing zip makes
	/// CreateFromDirectory throw and the method returns false.
	/// </summary>
	public static bool CreateZipFile(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteOldZipFile = false)
	{
		try
		{
			if (overwriteOldZipFile && System.IO.File.Exists(destinationDirectoryName))
			{
				Log.Info("Removed the old zip file: " + destinationDirectoryName + " before creating a new one.");
				System.IO.File.Delete(destinationDirectoryName);
			}

			// We need a reference to the System.IO.Compression and System.IO.Compression.Filesystem libraries and assemblies.
			ZipFile.CreateFromDirectory(sourceArchiveFileName, destinationDirectoryName);
			return true;
		}
		catch (Exception e)
		{
			Log.Exception(e, $"sourceArchiveFileName:{sourceArchiveFileName}, destinationDirectoryName:{destinationDirectoryName}, overwriteOldZipFile:{overwriteOldZipFile}");
			return false;
		}
	}
}
