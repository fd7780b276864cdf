/*
 * Downloads one URL into a directory by buffering the whole response in memory and then writing it
 * out, reporting start, progress and completion through events. StartDownload runs on the caller's
 * thread. It names the file after the text following the URL's last '/', refuses names that
 * resolve outside the directory and skips the network when the file already exists; otherwise it
 * fetches the size with a HEAD request and reads the body through ReadFully. Pausing flips a
 * ManualResetEvent that ReadFully waits on between chunks, and disk-full failures go through a
 * static flag shared by every instance.
 */
using CloudPackManager.DTO;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace CloudPackManager.Services
{
    public class FileDownloader
    {
        /// <summary>
        /// Shared by all instances and never cleared here. Once any download has hit a full disk,
        /// every later DiskFullExceptionHandler call gets isShowMsg false.
        /// </summary>
        private static bool _IsDiskFull = false;
        /// <summary>
        /// Guards the read and the setting of _IsDiskFull together, so two downloads failing at
        /// once cannot both pass isShowMsg true.
        /// </summary>
        private static object _lockobject = new object();
        public delegate void _delDownloadStarting(FileDownloader thread);
        public event _delDownloadStarting DownloadStarting;
        public delegate void _delDownloadCompleted(FileDownloader thread, bool isSuccess);
        public event _delDownloadCompleted DownloadCompleted;
        public delegate void _delDiskFullExceptionHandler(FileDownloader thread, bool isShowMsg);
        public event _delDiskFullExceptionHandler DiskFullExceptionHandler;
        public delegate void _delDownloadProgress(int id, int percent);
        public event _delDownloadProgress DownloadProgress;
        private string _DocumentUrl = string.Empty;
        private string _DirectoryPath = string.Empty;

        public bool _IsDownloading;
        public bool _IsDownloadSuccessful;
        public bool _IsStarted;
        public long _TotalFileSize;
        public bool _IsBackground;
        public string ProxyUri
        {
            get
            {
                return proxyUri;
            }
            set
            {
                proxyUri = value;
            }
        }
        /// <summary>
        /// Setting this does not interrupt reading. StartDownload clears it on entry and checks it
        /// only after the whole body has been written; it then deletes the file but still reports
        /// success.
        /// </summary>
        public bool _IsCancelled
        {
            get => isCancelled;
            set
            {
                isCancelled = value;
            }
        }
        /// <summary>
        /// Resetting the event makes ReadFully block after its next chunk arrives. Clearing the
        /// flag sets the event and releases a waiting read. StartDownload forces this to false on
        /// entry.
        /// </summary>
        public bool _IsPaused
        {
            get => isPaused;
            set
            {
                isPaused = value;
                if (!isPaused)
                {
                    resetEvent.Set();
                }
                else
                {
                    resetEvent.Reset();
                }
            }
        }
        private ManualResetEvent resetEvent = new ManualResetEvent(true);
        private string proxyUri = string.Empty;
        private bool isCancelled;
        private bool isPaused;
        /// <summary>
        /// Passed as the id argument of DownloadProgress so a subscriber can tell downloads apart;
        /// it stays -1 unless a caller assigns it.
        /// </summary>
        public int ProgressValueIndex = -1;
        public string FileName
        {
            get
            {
                if (_DocumentUrl.Equals(string.Empty))
                    throw new ArgumentException("Please supply a document url.");
                int _Index = _DocumentUrl.LastIndexOf("/") + 1;
                int _Length = _DocumentUrl.Length - _Index;
                string _FileName = _DocumentUrl.Substring(_Index, _Length);
                return _FileName;
            }
        }

        public FileDownloader(string documentUrl, string directory)
        {
            _DocumentUrl = documentUrl;
            _DirectoryPath = directory;
        }

        /// <summary>
        /// DownloadStarting and DownloadCompleted are raised without a null check, so handlers must
        /// be attached first. An exception from DownloadStarting escapes before the try, so no
        /// completion event follows it.
        /// </summary>
        public void StartDownload()
        {
            if (_DocumentUrl.Equals(string.Empty))
            {
                throw new ArgumentException("Empty Url.");
            }

            _IsPaused = false;
            _IsStarted = true;
            DownloadStarting(this); // Set call back
            _IsDownloading = true;
            _IsDownloadSuccessful = false;
            _IsCancelled = false;
            Stream input = null;
            FileStream output = null;
            bool _bDiskFull = false;
            try
            {
                string _FilePath = Path.Combine(_DirectoryPath, FileName);
                // Rejects a name such as "..\x" on Windows, where the backslash survives FileName
                // and the combined path resolves above the directory.
                if (!IsInsideDirectory(_DirectoryPath, _FilePath))
                {
                    throw new ArgumentException("Invalid file name in url.");
                }

                // An existing file is left untouched and the call still counts as a success, with
                // no request made.
                if (!File.Exists(_FilePath))
                {
                    IWebProxy proxy = null;
                    if (ProxyUri != null && ProxyUri != string.Empty)
                    {
                        // The second argument bypasses the proxy for local addresses; the
                        // process's default credentials authenticate to it.
                        proxy = new WebProxy(ProxyUri, true);
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                    }

                    HttpWebRequest _HttpWebRequest = WebRequest.Create(_DocumentUrl) as HttpWebRequest;
                    _HttpWebRequest.Timeout = 10000; // 10 seconds

                    if (proxy != null)
                    {
                        _HttpWebRequest.Proxy = proxy;
                    }

                    // The HEAD result fills _TotalFileSize, which ReadFully divides by. When it is
                    // 0, the per-chunk percentages stay 0 until the final 100.
                    GetFileSizeFromOnline();
                    input = (_HttpWebRequest.GetResponse() as HttpWebResponse).GetResponseStream();
                    // The body is read completely before the file is opened, so a failed read
                    // leaves no file behind.
                    byte[] bytes = ReadFully(input, 32768);
                    output = new FileStream(_FilePath, FileMode.OpenOrCreate, FileAccess.Write);
                    output.Write(bytes, 0, bytes.Length);

                    if (!_IsBackground && DownloadProgress != null)
                        DownloadProgress(ProgressValueIndex, 100);
                    output.Close();
                    input.Close();

                    if (File.Exists(_FilePath) && _IsCancelled)
                    {
                        File.Delete(_FilePath);
                    }
                }

                _IsDownloadSuccessful = true;
                _IsDownloading = false;
            }
            catch (WebException webexception)
            {
                Assistant.LogToFile(webexception.Message);
                _IsDownloadSuccessful = false;
                _IsDownloading = false;
            }
            catch (Exception exception)
            {
                _bDiskFull = Assistant.IsDiskFull(exception);
                _IsDownloadSuccessful = false;
                _IsDownloading = false;
                Assistant.LogToFile(exception.Message);
                if (!_IsBackground && DownloadProgress != null)
                    DownloadProgress(ProgressValueIndex, 0);
                if (_bDiskFull && DiskFullExceptionHandler != null)
                {
                    lock (_lockobject)
                    {
                        // Called inside the lock so the read and the setting of the flag stay
                        // paired. If no handler is attached, a full disk raises neither this nor
                        // DownloadCompleted.
                        DiskFullExceptionHandler(this, !_IsDiskFull);
                        _IsDiskFull = true;
                    }
                }
            }
            finally
            {
                if (output != null) output.Close();
                if (input != null) input.Close();
                if (!_bDiskFull)
                    DownloadCompleted(this, _IsDownloadSuccessful);
            }
        }

        /// <summary>
        /// Both paths are made absolute, and an empty directory means the current one. The trailing
        /// separator keeps "C:\data" from accepting "C:\database\x", and the comparison ignores
        /// case.
        /// </summary>
        private static bool IsInsideDirectory(string directory, string filePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the total first. Multiplying as long avoids int overflow: total 200000 and cur
        /// 50000 give 25, and a total of 0 or less gives 0.
        /// </summary>
        private int CalcPercentage(long total, long cur)
        {
            if (total <= 0)
                return 0;
            return (int)((cur * 100) / total);
        }

        /// <summary>
        /// Fills the buffer chunk by chunk. When it is full, one extra byte is read to tell end of
        /// stream from more data, and the buffer doubles if more remains. With 32768 initial and a
        /// 40000-byte body, the probe byte lands at index 32768 of a 65536 buffer, reading ends at
        /// 40000, and a 40000-byte copy is returned. A body of exactly 32768 returns the buffer
        /// itself.
        /// </summary>
        public byte[] ReadFully(Stream stream, int initialLength)
        {
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;
            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                if (_IsPaused)
                {
                    resetEvent.WaitOne();
                }

                read += chunk;
                if (!_IsBackground)
                {
                    int _percent = CalcPercentage(_TotalFileSize, read);
                    if (DownloadProgress != null)
                        DownloadProgress(ProgressValueIndex, _percent);
                }

                if (read == buffer.Length)
                {
                    int nextByte = stream.ReadByte();
                    if (nextByte == -1)
                    {
                        return buffer;
                    }
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }

            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }

        public long GetFileSizeFromOnline()
        {
            _TotalFileSize = GetFileSizeFromUrl(_DocumentUrl);
            return _TotalFileSize;
        }

        /// <summary>
        /// Static so FileExDownloader can share it. A missing or non-numeric Content-Length header
        /// gives 0, as does any failure of the HEAD request, which is logged.
        /// </summary>
        public static long GetFileSizeFromUrl(string url)
        {
            long size = 0;
            try
            {
                WebRequest req = WebRequest.Create(url);
                req.Method = "HEAD";

                using WebResponse rsp = req.GetResponse();
                long ContentLength;
                if (long.TryParse(rsp.Headers.Get("Content-Length"), out ContentLength))
                {
                    size = ContentLength;
                }
            }
            catch (Exception e)
            {
                // The size only feeds the progress, so a server that refuses HEAD still gets its GET.
                Assistant.LogToFile(e.Message);
            }
            
            return size;
        }
    }
}
