/*
 * Downloads one URL into a directory like FileDownloader, adding pause and resume, stopping, and
 * an option to skip files that already exist. StartDownload buffers the whole body through
 * ReadFully, which waits on waitHandle after every chunk while paused and breaks out once Stop has
 * set _IsStop. A stopped download's partial file is written and then deleted, and DownloadStoppted
 * is raised in place of DownloadCompleted. Otherwise DownloadCompleted carries the success flag
 * and any exception message.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace CloudPackManager.Services
{
    public class FileExDownloader 
    {
        private const int BUFFER_SIZE = 32768;
        public delegate void _delDownloadStarting(FileExDownloader thread);
        public event _delDownloadStarting DownloadStarting;
        public delegate void _delDownloadStopped(FileExDownloader thread);
        public event _delDownloadStopped DownloadStoppted;
        public delegate void _delDownloadCompleted(FileExDownloader thread, bool isSuccess, string err);
        public event _delDownloadCompleted DownloadCompleted;
        public delegate void _delDownloadProgress(FileExDownloader thread, int nPercent);
        public event _delDownloadProgress DownloadProgress;
        private string _DocumentUrl = string.Empty;
        private string _DirectoryPath = string.Empty;
        private object lock_object = new object();

        public bool _IsDownloading;
        public bool _IsDownloadSuccessful;
        public bool _IsStarted;
        public long _TotalSize;
        public int _Id;
        private bool _IsPause;
        private bool _IsStop;
        /// <summary>
        /// Last percentage reported; progress events fire only when it changes. It starts at 0, so
        /// 0 percent is never reported, and it carries over between calls.
        /// </summary>
        private int _Percent;
        /// <summary>
        /// When false, the file is always fetched and overwritten.
        /// </summary>
        private bool _IsNoDownloadIfExist;
        private EventWaitHandle waitHandle = new ManualResetEvent(true);

        public string FileName
        {
            get
            {
                if (_DocumentUrl.Equals(string.Empty))
                    throw new ArgumentException("Please supply a document url.");
                int _Index = _DocumentUrl.LastIndexOf("/") + 1;
                int _Length = _DocumentUrl.Length - _Index;
                var _FileName = _DocumentUrl.Substring(_Index, _Length);
                return _FileName;
            }
        }

        public FileExDownloader(string documentUrl, string directory, bool isNoDownloadIfExist = false)
        {
            _DocumentUrl = documentUrl;
            _DirectoryPath = directory;
            _IsNoDownloadIfExist = isNoDownloadIfExist;
        }

        /// <summary>
        /// DownloadStarting, DownloadCompleted and DownloadStoppted are raised without null checks,
        /// so handlers must be attached first.
        /// </summary>
        public void StartDownload()
        {
            if (_DocumentUrl.Equals(string.Empty))
            {
                throw new ArgumentException("Empty Url.");
            }

            _IsStarted = true;
            DownloadStarting(this); // Set call back
            _IsDownloading = true;
            _IsDownloadSuccessful = false;
            Stream input = null;
            FileStream output = null;
            string _download_error = @"";
            try
            {
                string _FilePath = Path.Combine(_DirectoryPath, FileName);
                if (!IsInsideDirectory(_DirectoryPath, _FilePath))
                {
                    throw new ArgumentException("Invalid file name in url.");
                }
                // Equivalent to !_IsNoDownloadIfExist || !File.Exists(_FilePath).
                if (!_IsNoDownloadIfExist || (_IsNoDownloadIfExist && !File.Exists(_FilePath)))
                {
                    // Uses the shared HEAD helper, which returns 0 when the size is unknown; that
                    // keeps every computed percentage at 0.
                    _TotalSize = FileDownloader.GetFileSizeFromUrl(_DocumentUrl);
                    input = (WebRequest.Create(_DocumentUrl) as HttpWebRequest).GetResponse().GetResponseStream();
                    byte[] bytes = ReadFully(input, BUFFER_SIZE);
                    // FileMode.Create truncates any existing file, which happens whenever
                    // _IsNoDownloadIfExist is false.
                    output = new FileStream(_FilePath, FileMode.Create, FileAccess.Write);
                    output.Write(bytes, 0, bytes.Length);
                    output.Close();
                    input.Close();

                    // After Stop, ReadFully returns the partial bytes, which are written and then
                    // removed here; the success flag is still set below.
                    if (_IsStop && File.Exists(_FilePath))
                    {
                        File.Delete(_FilePath);
                    }
                }

                _IsDownloadSuccessful = true;
                _IsDownloading = false;
            }
            catch (Exception e)
            {
                _IsDownloadSuccessful = false;
                _IsDownloading = false;
                // Every exception is caught, and only its message reaches DownloadCompleted;
                // nothing is logged.
                _download_error = e.Message;
            }
            finally
            {
                if (output != null) output.Close();
                if (input != null) input.Close();
                if (!_IsStop)
                    DownloadCompleted(this, _IsDownloadSuccessful, _download_error);
                else
                {
                    DownloadStoppted(this);
                }
            }
        }

        /// <summary>
        /// Not guarded by a lock. Each call flips the state, so two calls in a row return to where
        /// they started.
        /// </summary>
        public void PauseAndResume()
        {
            if (!_IsPause)
            {
                waitHandle.Reset();
            }
            else
            {
                waitHandle.Set();
            }

            _IsPause = !_IsPause;
        }

        public void Stop()
        {
            // Releases a paused reader first, so ReadFully gets past its WaitOne and can reach the
            // _IsStop check instead of staying blocked.
            if (_IsPause)
            {
                PauseAndResume();
            }
            lock (lock_object)
            {
                this._IsStop = true;
            }
        }

        private static bool IsInsideDirectory(string directory, string filePath)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the current count first, the reverse order of FileDownloader's version.
        /// </summary>
        private int CalcPercentage(long cur, long total)
        {
            if (total <= 0)
                return 0;
            return (int)((cur * 100) / total);
        }

        /// <summary>
        /// Uses the same growth scheme as FileDownloader.ReadFully, starting at 32768 bytes and
        /// doubling whenever full. Stop is checked after each chunk is counted, so a stop at 50000
        /// bytes returns exactly those 50000 bytes.
        /// </summary>
        public byte[] ReadFully(Stream stream, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just
            // use 32K.
            if (initialLength < 1)
            {
                initialLength = BUFFER_SIZE;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                waitHandle.WaitOne();
                read += chunk;

                // If we've reached the end of our buffer, check to see if there's
                // any more information
                int _percent = CalcPercentage(read, _TotalSize);

                if (_percent != _Percent)
                {
                    _Percent = _percent;
                    DownloadProgress(this, _Percent);
                }
                if (read == buffer.Length)
                {
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if (nextByte == -1)
                    {
                        // An exact fit returns the buffer itself and skips the _IsStop check for
                        // that chunk.
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }

                if (_IsStop)
                    break;
            }
            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);

            return ret;
        }
    }
}
