/*
 * Static helpers and process-wide state used across the app. It holds start-up flags, file
 * listing, copying and deletion, disk-space queries, and a folder layout rooted at GetWorkingPath
 * that holds the log, Images, Icons, Temp and per-user Databases and EULA folders. SKU strings are
 * turned into derived .png names, and the image getters fall back from pack image to icon to the
 * bundled default asset. Logging goes through one shared StreamWriter that InitLogFile opens and
 * CloseLogFile releases. Theme helpers push ARGB colors into the application resource dictionary,
 * and network helpers probe connectivity and remote file existence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CloudPackManager.Enums;
using CloudPackManager.Models;
using CloudPackManager.Services;
using CloudPackManager.ViewModels;

namespace CloudPackManager
{
    public static class Assistant
    {
        public static string User_ID = "";

        public static int Total_Download_Count = 3;
        /// <summary>
        /// IsMissing lower-cases each file's extension before looking it up here, so entries must
        /// stay lower-case with a leading dot.
        /// </summary>
        public static string[] soundExtensions = { ".wav", ".mp3", ".ogg", ".aif", ".aiff", ".bwf", ".wma", ".wmv", ".m4a", ".mp4", ".aac", ".flac" };
        public static string KillString = "KILL";
        public static byte[] NeededKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Start-up switches read by App and AppDelegate: IsFromBH picks WindowMain over
        /// MainWindow, and IsAutoLaunch makes AppDelegate hide the Dock icon.
        /// </summary>
        public static bool IsFromBH = false;
        public static bool IsAutoLaunch = false;
        public static bool IsStoreView = false;
        public static string SelectedSKU = "";

        /// <summary>
        /// Depth-first walk that adds a directory's own matches before descending into each
        /// subdirectory, applying the pattern at every level. A directory that cannot be listed,
        /// for any exception, contributes nothing instead of aborting the walk, so a missing dir
        /// yields an empty array.
        /// </summary>
        public static string[] GetFilesFrom(string dir, string search_pattern, bool recursive)
        {
            List<string> FileList = new List<string>();
            var files = new string[0];
            try
            {
                files = Directory.GetFiles(dir, search_pattern, SearchOption.TopDirectoryOnly);
            }
            catch (Exception e)
            {
            }
            FileList.AddRange(files);
            if (recursive)
            {
                var SubdirectoryEntries = new string[0];
                try
                {
                    SubdirectoryEntries = Directory.GetDirectories(dir, "*", SearchOption.TopDirectoryOnly);
                }
                catch (Exception e)
                {
                }
                for (int i = 0; i < SubdirectoryEntries.Length; i++)
                {
                    FileList.AddRange(GetFilesFrom(SubdirectoryEntries[i], search_pattern, recursive));
                }
            }
            return FileList.ToArray();
        }

        // Speed Up with IEnumerable Lazy
        //"GetFiles" method loads all files at once and stores them in the memory. The "EnumerateFiles" method is more performant which implements the "Deferred Execution" pattern
        //to return a collection of file paths one bit at a time.
        //–Helper Method with Recursive Call
        public static IEnumerable<string> GetAllFiles(string path, string searchPattern, SearchOption option)
        {
            // Union drops duplicate paths, which matters when option is AllDirectories because
            // EnumerateFiles then already returns files that the recursion visits again. Each
            // subdirectory's recursive call is wrapped, so an UnauthorizedAccessException from it
            // empties only that branch; nothing guards the enumeration of path itself. Results are
            // produced as the caller enumerates.
            return Directory.EnumerateFiles(path, searchPattern, option).Union(Directory.EnumerateDirectories(path).SelectMany(d =>
            {
                try
                {
                    return GetAllFiles(d, searchPattern, option);
                }
                catch (UnauthorizedAccessException)
                {
                    return Enumerable.Empty<string>();
                }
            }));
        }
        public static DateTime ConvertDateTime(string datetime)
        {
            CultureInfo provider = new CultureInfo("en-US");
            // Only US month/day/year text is accepted, with one- or two-digit month and day and a
            // four-digit year; for example, 3/07 followed by a year matches M/dd/yyyy.
            string[] formats = { "MM/dd/yyyy", "M/d/yyyy", "M/dd/yyyy", "MM/d/yyyy" };
            DateTime dt;

            // Any other text, null included, returns a fixed fallback value instead of throwing,
            // so callers cannot tell a bad string from that value.
            if (DateTime.TryParseExact(datetime, formats, provider, DateTimeStyles.None, out dt))
                return dt;
            else
                return new DateTime(2000, 1, 1);
        }

        public static double GetFreeSpace(string path, int digits = 1)
        {
            if (IsMacOS() == false)
            {
                DriveInfo root = new DriveInfo(path);
                // Bytes divided by 1024^3 give gibibytes: 53687091200 free bytes become 50.0 with
                // the default one digit.
                return Math.Round(((double)root.AvailableFreeSpace / (1024 * 1024 * 1024)), digits);
            }

            DriveInfo[] allDrives = DriveInfo.GetDrives();

            // On macOS, drive names are mount points. The scan runs from the last listed drive to
            // the first and returns the first one whose name is a prefix of path, so later entries
            // win over the root; a path under no listed drive gives NaN.
            for (int i = allDrives.Length - 1; i >= 0; i--)
            {
                DriveInfo d = allDrives[i];

                string drivepath = d.Name;
                DriveInfo root = new DriveInfo(drivepath);
                double freeSpace = (double)root.AvailableFreeSpace / (1024 * 1024 * 1024);
                if (path.StartsWith(drivepath))
                {
                    return Math.Round(freeSpace, digits);
                }                
            }

            return double.NaN;
        }

        /// <summary>
        /// Same drive lookup as GetFreeSpace but in raw bytes, returning 0 rather than NaN when no
        /// macOS drive matches, so a comparison against any positive required size fails for an
        /// unknown drive.
        /// </summary>
        public static long GetFreeSpaceInByte(string path)
        {
            if (IsMacOS() == false)
            {
                DriveInfo root = new DriveInfo(path);
                return root.AvailableFreeSpace;
            }

            DriveInfo[] allDrives = DriveInfo.GetDrives();

            for (int i = allDrives.Length - 1; i >= 0; i--)
            {
                DriveInfo d = allDrives[i];

                string drivepath = d.Name;
                DriveInfo root = new DriveInfo(drivepath);
                if (path.StartsWith(drivepath))
                {
                    return root.AvailableFreeSpace;
                }
            }

            return 0;
        }

        public static bool IsDiskFull(System.Exception ex)
        {
            // Only these two HResult values on the exception itself count; inner exceptions are
            // not examined.
            return ex.HResult == -2147024857 || ex.HResult == -2147024784;
        }

        /// <summary>
        /// Works on a copy so NeededKey stays unchanged. It walks from the last index down to 1,
        /// XOR-ing each byte with its predecessor; the downward order means each byte is combined
        /// with a predecessor that has not been rewritten yet. Finally the top bit of the first
        /// byte is flipped and the bytes are read as UTF-8.
        /// </summary>
        public static string GetNeededKey()
        {
            var decoded = NeededKey.ToArray();
            for (var idx = decoded.Length - 1; idx > 0; idx--)
                decoded[idx] ^= decoded[idx - 1];

            decoded[0] ^= 0x80;

            return System.Text.Encoding.UTF8.GetString(decoded);
        }

        public static string GetVersion()
        {
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Drops the last two characters of the four-part assembly version, so W.X.Y.Z with a
            // single-digit Z becomes W.X.Y.
            return version.Substring(0, version.Length - 2);
        }

        /// <summary>
        /// Shortens a path for display to about 42 characters while keeping the first segment and
        /// the final name. Splitting uses only the platform separator, so a path written with the
        /// other separator is treated as one segment.
        /// </summary>
        public static string TruncatePath(string path)
        {
            int indent = 42;
            char ch = '\\';
            if (Path.DirectorySeparatorChar == '/')
                ch = '/';
            List<string> points = path.Split(ch).ToList();

            var truncatedPath = points[0];
            var lastPath = points[points.Count - 1];
            var newPath = "";
            // Middle segments are appended in order while first segment, kept segments and last
            // segment still fit in 42 characters; the first segment that would overflow is cut,
            // and nothing after it is kept.
            for (int i = 1; i < points.Count - 1; i++)
            {
                newPath = truncatedPath + ch + points[i];
                if ((newPath + ch + lastPath).Length > indent)
                {
                    // Grows a prefix of the overflowing segment one character at a time, followed
                    // by '...' and the last segment, stopping at the first length of 42 or more.
                    // For C:\Users\abc followed by a 29-character folder and f.wav, the fixed part
                    // is 22 characters, so 20 characters of the folder are kept and the result is
                    // exactly 42.
                    for (int j = 0; j < points[i].Length; j++)
                    {
                        newPath = truncatedPath + ch + points[i].Substring(0, j + 1);
                        newPath = newPath + "..." + ch + lastPath;
                        if (newPath.Length >= indent)
                        {
                            break;
                        }
                    }

                    return newPath;
                }
                truncatedPath = newPath;
            }

            // Reached when every middle segment fit, giving the whole path rejoined with the
            // platform separator.
            return truncatedPath + ch + lastPath;
        }

        /// <summary>
        /// Grades how much of a pack looks missing by counting sound files anywhere under path
        /// against the expected total; low and high are the missing fraction's bounds.
        /// </summary>
        public static DownloadMissingState IsMissing(string path, int total, double low = 0.1, double high = 0.7)
        {
            if (!Directory.Exists(path))
                return DownloadMissingState.LocationMissing;

            string[] files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories)
                        .Where(s => soundExtensions.Contains(Path.GetExtension(s).ToLower()))
                        .ToArray();

            // Having total or more matching files, or a total of zero, counts as Normal. With
            // total 100, 20 files give 0.8 missing, above high, so FileManyMissing; 75 files give
            // 0.25, within the inclusive bounds, so FileMiddleMissing; 95 files give 0.05, below
            // low, so FileSmallMissing.
            if (files.Length < total)
            {
                double percentage = (total - files.Length) / (double)total;
                if (percentage > high)
                {
                    return DownloadMissingState.FileManyMissing;
                }
                else
                if (percentage <= high && percentage >= low)
                {
                    return DownloadMissingState.FileMiddleMissing;
                }
                else
                    return DownloadMissingState.FileSmallMissing;
            }
            return DownloadMissingState.Normal;
        }

        /// <summary>
        /// A sale is active only while local DateTime.Now lies within the first matching sale
        /// item's start and end, both inclusive; a SKU with no sale entry is never on sale.
        /// </summary>
        public static bool IsAvailableSale(string sku)
        {
            DateTime current = DateTime.Now;

            var item = CloudPacksServer.Instance.SaleItems.Where(x => x.SKU == sku).FirstOrDefault();
            if (item == null)
                return false;

            DateTime start = item.sale_start_date;
            DateTime end = item.sale_end_date;

            if (current >= start && current <= end)
                return true;
            return false;
        }

        public static string GetPrice(CloudPacksItem item)
        {
            // The sale string wins only when it is non-empty and the sale window is open;
            // otherwise the regular price string is returned as stored.
            if (item.sale != null && item.sale != string.Empty && IsAvailableSale(item.SKU))
            {
                return item.sale;
            }

            return item.price;
        }

        public static string ReplaceInvalidChars(string filename)
        {
            // Each invalid file-name character becomes one underscore, so on Windows 'a:b?c' gives
            // 'a_b_c'; the invalid set comes from the current platform.
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars()));
        }

        public static NewsModel GetNewsModel(string news)
        {
            var model = new NewsModel();

            return model;
        }

        /// <summary>
        /// Builds a composite picture for sku3 from sku1's picture with sku2's overlaid, caching it
        /// at sku3's image path and reusing that file on later calls. Either source may be the
        /// default asset, through the fallback in GetImageIconFullPath.
        /// </summary>
        public static Bitmap MergeBitmaps(string sku1, string sku2, string sku3)
        {
            string file1 = GetImageIconFullPath(sku1);
            string file2 = GetImageIconFullPath(sku2);
            string file3 = GetImageFullPath(sku3);
            if (IsMacOS() == false)
            {
                try
                {
                    if (File.Exists(file3) == false)
                    {
                        using var img1 = new System.Drawing.Bitmap(file1);
                        using var img2 = new System.Drawing.Bitmap(file2);

                        // The canvas takes img1's size with an alpha channel, and img1 is drawn
                        // onto it at full size.
                        using var img3 = new System.Drawing.Bitmap(img1.Width, img1.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                        using System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(img3);
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

                        g.DrawImage(img1, new System.Drawing.Rectangle(0, 0, img1.Width, img1.Height), new System.Drawing.Rectangle(0, 0, img1.Width, img1.Height), System.Drawing.GraphicsUnit.Pixel);
                        // img2 is scaled into the bottom-right quarter, capped at half of img1 in
                        // each direction: a 200x200 img1 with a 100x100 img2 places img2 at
                        // (100,100) sized 50x50.
                        g.DrawImage(img2, new System.Drawing.Rectangle(img1.Width / 2, img1.Height / 2, Math.Min(img2.Width / 2, img1.Width / 2), Math.Min(img2.Height / 2, img1.Height / 2)), new System.Drawing.Rectangle(0, 0, img2.Width, img2.Height), System.Drawing.GraphicsUnit.Pixel);

                        img3.Save(file3);
                    }
                    return new Bitmap(file3);
                }
                catch
                {
                }
            }
            // Any failure while loading, drawing or saving ends here with the first picture alone,
            // as does every call on macOS, where System.Drawing is not used.
            return new Bitmap(file1);
        }

        public static IBrush GetThemeColor(int idx)
        {
            // Indices 1 to 3 pick their own translucent brush; 0 and every other value, negatives
            // included, keep this default.
            IBrush brush = new SolidColorBrush(0x88455265);

            if (idx == 1)
                brush = new SolidColorBrush(0x5566695d);
            else
            if (idx == 2)
                brush = new SolidColorBrush(0x77656565);
            else
            if (idx == 3)
                brush = new SolidColorBrush(0x667a6e87);
            return brush;
        }
        public static uint GetHighlightColor(int idx)
        {
            // Same index rule as GetThemeColor, but returned as a raw 0xAARRGGBB value.
            uint brush = 0xff283242;

            if (idx == 1)
                brush = 0xff56574d;
            else
            if (idx == 2)
                brush = 0xcc656565;
            else
            if (idx == 3)
                brush = 0xcc6a7f9c;
            return brush;
        }

        public static byte GetA(uint color)
        {
            // Byte extractors for 0xAARRGGBB values: 0xcc6a7f9c gives A 0xcc, R 0x6a, G 0x7f, B
            // 0x9c.
            return  (byte)((((color) >> 0x18) & 0xff));
        }

        public static byte GetR(uint color)
        {
            return (byte)((((color) >> 0x10) & 0xff));
        }

        public static byte GetG(uint color)
        {
            return (byte)((((color) >> 0x8) & 0xff));
        }

        public static byte GetB(uint color)
        {
            return ((byte)(((color) >> 0x0) & 0xff));
        }

        public static void ChangeThemeColor(int idx)
        {
            // Indices 0 to 2 select fixed high and low pairs, and any other value, negatives
            // included, falls to the last pair.
            if (idx == 0)
                SetThemeColor(0xaa455265, 0x77455265);
            else
                if (idx == 1)
                SetThemeColor(0xaa66695d, 0x7766695d);
            else
                if (idx == 2)
                SetThemeColor(0x99656565, 0x77656565);
            else
                SetThemeColor(0x66786e78, 0x66786e78);
        }

        public static void SetThemeColor(uint highValue, uint lowValue)
        {
            // Overwrites entries in the application resource dictionary, so UI looking up these
            // keys gets the new colors: HighlightBrush and ThemeAccentBrush2 take the high value,
            // and ThemeAccentBrush3, ThemeAccentBrush4 and ThemeAccentBrush take the low one.
            Avalonia.Application.Current.Resources["HighlightBrush"] = new SolidColorBrush(highValue);
            Avalonia.Application.Current.Resources["ThemeAccentBrush2"] = new SolidColorBrush(highValue);
            Avalonia.Application.Current.Resources["ThemeAccentBrush3"] = new SolidColorBrush(lowValue);
            Avalonia.Application.Current.Resources["ThemeAccentBrush4"] = new SolidColorBrush(lowValue);

            // Plain integer addition of 0x303030 lifts red, green and blue by 0x30 each, so
            // 0xaa455265 becomes 0xaa758295; a channel above 0xcf carries into the next higher
            // byte.
            Avalonia.Application.Current.Resources["ThemeForegroundBrush"] = new SolidColorBrush(highValue + (uint)0x303030);
            Avalonia.Application.Current.Resources["ThemeAccentBrush"] = new SolidColorBrush(lowValue);
        }
        // Copy from one folder to another folder
        public static void Copy(string sourceDirectory, string targetDirectory)
        {
            var diSource = new DirectoryInfo(sourceDirectory);
            var diTarget = new DirectoryInfo(targetDirectory);

            CopyAll(diSource, diTarget);
        }

        // Copy from one folder to another folder
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // The target and any missing parents are created first. Existing files are overwritten
            // because CopyTo gets true, and files present only in the target are left alone.
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                Console.WriteLine(@"Copying {0}\{1}", target.FullName, fi.Name);
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory returns the folder if it already exists, so copying over an
                // earlier copy merges into it.
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        // Delete selected origianl folder
        public static void DeleteFiles(string sourceDirectory, bool isSelfDelete = false)
        {
            try
            {
                // Any failure is logged and swallowed, so callers get no signal that deletion
                // stopped partway.
                RemoveAll(new DirectoryInfo(sourceDirectory));
                if (isSelfDelete)
                {
                  Directory.Delete(sourceDirectory);
                }
            }
            catch (Exception ex)
            {
                Assistant.Log(ex.Message);
            }
        }

        /// <summary>
        /// Shared writer opened by InitLogFile and disposed by CloseLogFile; it is null until
        /// InitLogFile runs.
        /// </summary>
        public static StreamWriter LogWriter = null;

        /// <summary>
        /// The compiler fills file, member and line from the call site; forwarding them explicitly
        /// keeps the caller's details rather than this method's.
        /// </summary>
        public static void Log(string text, [System.Runtime.CompilerServices.CallerFilePath] String file = "", [System.Runtime.CompilerServices.CallerMemberName] String member = "",[System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            LogToFile(text, file, member, line);
        }


        /// <summary>
        /// Each line holds a yy-MM-dd HH:mm:ss stamp in brackets, the source file name without
        /// extension, the member with its line number in brackets, and the text. Any exception is
        /// swallowed, including the one from locking a writer that has not been set, so logging
        /// never throws.
        /// </summary>
        public static void LogToFile(string text, [System.Runtime.CompilerServices.CallerFilePath] String file = "", [System.Runtime.CompilerServices.CallerMemberName] String member = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            try
            {
                // Worker threads log too, and a StreamWriter takes one writer at a time.
                lock (LogWriter)
                    LogWriter.WriteLine(string.Format("[{0}]: {1}({2}[{3}]): {4}", DateTime.Now.ToString("yy-MM-dd HH:mm:ss"), Path.GetFileNameWithoutExtension(file), member, line, text));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Debug.log is appended to across runs but deleted first once it exceeds maxSize (default
        /// 2097152 bytes), so it can grow past that within a run. AutoFlush writes every line to
        /// disk at once. The working folder must already exist, for example through
        /// CreateWorkingDirectory, or File.AppendText throws.
        /// </summary>
        public static void InitLogFile(long maxSize = 2 * 1024 * 1024)
        {
            string filename = GetLogFilePath();
            if (File.Exists(filename))
            {
                if (GetLogFileSize() > maxSize)
                {
                    File.Delete(filename);
                }
            }

            LogWriter = File.AppendText(filename);
            LogWriter.AutoFlush = true;
        }

        public static void CloseLogFile()
        {
            // The reference is kept after disposal, so later log calls fail inside LogToFile's
            // catch and write nothing.
            if (LogWriter != null)
            {
                LogWriter.Dispose();
            }
        }

        public static string GetLogFilePath()
        {
            return Path.Combine(GetWorkingPath(), "Debug.log");
        }

        public static long GetLogFileSize()
        {
            FileInfo fileInfo = new FileInfo(Assistant.GetLogFilePath());

            return fileInfo.Length;
        }
        /// <summary>
        /// Deletes files, recurses into each subdirectory, and only then deletes the folder itself,
        /// because Directory.Delete without its recursive flag refuses a non-empty folder. The
        /// first failure propagates and leaves the rest in place.
        /// </summary>
        public static void RemoveAll(DirectoryInfo source)
        {
            foreach (FileInfo fi in source.GetFiles())
            {
                fi.Delete();
            }

            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                RemoveAll(diSourceSubDir);
            }
            Directory.Delete(source.FullName);
        }
        public static void RemoveAllWfCacheFiles(DirectoryInfo source, string pattern = ".wf")
        {
            // Every *.wf file anywhere under source is collected through GetFilesFrom; a file that
            // cannot be deleted is logged and the loop moves on.
            string[] files = Assistant.GetFilesFrom(source.FullName, "*.wf", true);
            foreach(var filename in files)
            {
                try
                {
                    File.Delete(filename);
                }
                catch (Exception e)
                {
                    Assistant.LogToFile(e.Message);
                }
            }
        }
        public static void OpenUrl(string url)
        {
            try
            {
                // Process.Start with a bare URL fails on .NET Core because shell execution is off
                // by default. The catch therefore retries per platform and rethrows the original
                // exception on any other platform.
                Process.Start(url);
            }
            catch
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // The URL is wrapped in quotes so it reaches xdg-open or open as a single
                    // argument even when it contains spaces.
                    Process.Start("xdg-open", $"\"{url}\"");
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start(new ProcessStartInfo("open", $"\"{url}\""));
                }
                else
                {
                    throw;
                }
            }
        }

        public static bool IsMacOS()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        public static string GetRootPath()
        {
            // Folder of the entry assembly; Assets paths are resolved against it rather than the
            // current directory.
            return Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        }

        public static string GetAssetFullPathFromName(string name)
        {
            return Path.Combine(GetRootPath(), "Assets", name);
        }

        public static void CreatePermissionForMac()
        {
        }

        public static string GetOldWorkingPathForMac()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(path, "Library", "Application Support", "ElveZo", "CPM");
        }

        public static void RemoveOldWorkingPathForMac()
        {
        }

        /// <summary>
        /// Root for the log, images, icons, temp files and user data: below the Documents special
        /// folder on macOS, otherwise below the roaming ApplicationData folder, which the Create
        /// option makes if missing. The returned subfolder itself is not created here.
        /// </summary>
        public static string GetWorkingPath()
        {
            string path ="";

            if (IsMacOS())
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                path = Path.Combine(path, "Library", "Application Support", "ElveZo", "CPM");
            }
            else
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
                path = Path.Combine(path, "ElveZo Inc", "CPM");
            }

            return path;
        }

        public static string GetTempPath()
        {
            return Path.Combine(GetWorkingPath(), "Temp");
        }

        public static string GetUserPath(string user_id)
        {
            // Per-user folder below the working path: user_id 42 gives Users/USER_42.
            return Path.Combine(GetWorkingPath(), "Users", string.Format("USER_{0}", user_id));
        }

        public static string GetDatabasePath(string user_id)
        {
            return Path.Combine(GetUserPath(user_id), "Databases");
        }

        public static string GetEULAPath(string user_id)
        {
            return Path.Combine(GetUserPath(user_id), "EULA");
        }

        public static void RemoveAllTempFile()
        {
        }

        public static bool CreateUserDirectory(string user_id)
        {
            try
            {
                // Directory.CreateDirectory also makes every missing parent, so the working, Users
                // and USER_ folders appear along the way; any failure returns false instead of
                // throwing.
                Directory.CreateDirectory(Path.Combine(GetUserPath(user_id), "Databases"));
                Directory.CreateDirectory(Path.Combine(GetUserPath(user_id), "EULA"));

                return true;
            }
            catch
            {
            }
            return false;
        }

        public static bool CreateWorkingDirectory()
        {
            try
            {
                string path = GetWorkingPath();
                // Creating these subfolders also creates the working folder itself, which
                // InitLogFile needs; any failure returns false.
                Directory.CreateDirectory(Path.Combine(path, "Images"));
                Directory.CreateDirectory(Path.Combine(path, "Icons"));
                Directory.CreateDirectory(Path.Combine(path, "Temp"));
                return true;
            }
            catch
            {
            }
            return false;
        }

        public static string GetCloudPackPath()
        {
            return GetWorkingPath();
        }

        public static string GetDefaultImagePath()
        {
            return Path.Combine(GetRootPath(), "Assets", "BH-CloudPackIconLarge.png");
        }

        public static string GetIconNameFromSKU(string sku)
        {
            // Only the text before the first '-' goes through Encryption.getHashData, so SKUs
            // sharing that prefix, such as ABC-001 and ABC-002, get the name derived from ABC; a
            // SKU without '-' is used whole.
            string iconName = sku.Split('-')[0];
            iconName = Encryption.getHashData(iconName) + ".png";

            return iconName;
        }


        public static string GetImageNameFromSKU(string sku)
        {
            // Unlike icon names, image names are derived from the whole SKU, so each variant gets
            // its own file.
            string imageName = sku;
            imageName = Encryption.getHashData(imageName) + ".png";

            return imageName;
        }

        public static string GetIconFolderPath()
        {
            return Path.Combine(GetCloudPackPath(), "Icons");
        }

        public static string GetImageFolderPath()
        {
            return Path.Combine(GetCloudPackPath(), "Images");
        }

        public static string GetIconFullPath(string sku)
        {
            string iconName = GetIconNameFromSKU(sku);
            return Path.Combine(GetIconFolderPath(), iconName);
        }

        public static string GetIconOtherFullPath(string sku)
        {
            // Fallback looked up in the Images folder: the prefix before '-' gets a '-000' suffix,
            // so ABC-017 uses the image name derived from ABC-000.
            string hashSku = sku.Split('-')[0];
            hashSku += "-000";
            hashSku = Encryption.getHashData(hashSku);
            var iconName = hashSku + ".png";
            return Path.Combine(GetImageFolderPath(), iconName);
        }

        public static string GetImageFullPath(string sku)
        {
            string imageName = GetImageNameFromSKU(sku);
            return Path.Combine(GetImageFolderPath(), imageName);
        }

        /// <summary>
        /// Lookup order is the SKU's own image, then its family icon, then the bundled default
        /// asset, so a path is returned even when neither file exists.
        /// </summary>
        public static string GetImageIconFullPath(string sku)
        {
            string imagePath = GetImageFullPath(sku);
            if ( File.Exists(imagePath))
            {
                return imagePath;
            }
            
            string iconPath = GetIconFullPath(sku);
            if (File.Exists(iconPath))
            {
                return iconPath;
            }

            return GetDefaultImagePath();
        }

        /// <summary>
        /// Reverse preference to GetImageIconFullPath: the family icon first, then the family's
        /// -000 image, then the default asset.
        /// </summary>
        public static string GetIconImageFullPath(string sku)
        {
            string iconPath = GetIconFullPath(sku);
            if (File.Exists(iconPath))
            {
                return iconPath;
            }

            string imagePath = GetIconOtherFullPath(sku);
            if (File.Exists(imagePath))
            {
                return imagePath;
            }

            return GetDefaultImagePath();
        }

        public static Bitmap GetImage(string sku)
        {
            string path = GetImageIconFullPath(sku);
            try
            {
                // A file that exists but cannot be decoded falls back to the bundled default
                // picture.
                return new Bitmap(path);
            }
            catch
            {
            }
            return new Bitmap(GetDefaultImagePath());
        }

        public static Bitmap GetIcon(string sku)
        {
            string path = GetIconImageFullPath(sku);
            try
            {
                return new Bitmap(path);
            }
            catch
            {
            }
            return new Bitmap(GetDefaultImagePath());
        }

        /// <summary>
        /// Returns the folder path that follows the SKU inside url, rebuilt with the platform
        /// separator: for 'packs/ABC-001/sub/file.wav' and ABC-001, the text after the SKU is
        /// '/sub/file.wav', giving sub/file.wav. A url without the SKU, or ending with it, yields
        /// an empty string.
        /// </summary>
        public static string GetPathFromUrl(string url, string sku)
        {
            string path = "";
            var splits = url.Split(new string[] { sku }, StringSplitOptions.RemoveEmptyEntries);
            if(splits.Length < 2)
            {
                return path;
            }

            var midPath = splits[1];
            var splitArray = midPath.Split(new char[] { '/' },StringSplitOptions.RemoveEmptyEntries);
            foreach(var folder in splitArray)
            {
                path = Path.Combine(path, folder);
            }
            return path;
        }

        /// <summary>
        /// Remembers only URLs found to exist, so a positive answer is reused without a request,
        /// while a missing or unreachable file is checked again on every call.
        /// </summary>
        private static Dictionary<string, bool> ExistDic = new Dictionary<string, bool>();
        public static bool ExistFileOnCloud(string url)
        {
            bool res = false;
            HttpWebResponse response = null;

            if (ExistDic.TryGetValue(url, out bool value))
            {
                if (value == true)
                    return true;
            }
            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Timeout = 2000;
                // HEAD fetches only headers within a 2-second timeout; error statuses and timeouts
                // make GetResponse throw, and they are logged while the result stays false.
                request.Method = "HEAD";
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                    res = true;
                    if(ExistDic.ContainsKey(url) == false)
                    {
                        ExistDic.Add(url, true);
                    }
                }
                catch (Exception ex)
                {
                    Assistant.Log(ex.Message);
                }
                finally
                {
                    if (response != null)
                        response.Close();
                }
            }
            catch(Exception ex)
            {
                Assistant.Log(ex.Message);
            }

            return res;
        }

        public static bool IsInternetConnected()
        {
            try
            {
                string host = "google.com";
                byte[] buffer = new byte[32];
                using Ping pingSender = new Ping();
                PingOptions options = new PingOptions();
                // Pings a fixed host with a 32-byte payload and a 7-second timeout; any exception,
                // such as a failed name lookup, counts as disconnected.
                PingReply reply = pingSender.Send(host, 7000, buffer, options);
                return reply.Status == IPStatus.Success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// App uses this at start-up. It opens a read stream to the URL in the CPM_CHECK_URL
        /// environment variable, or to a fixed fallback when that is unset; any successful open
        /// counts as connected, nothing is read, and any exception means no connection.
        /// </summary>
        public static bool IsInternetConnected2()
        {
            try
            {
                using (var client = new WebClient())
                using (var stream = client.OpenRead(Environment.GetEnvironmentVariable("CPM_CHECK_URL") ?? "http://bing.com"))
                    return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
