/*
 * Runs a batch of file downloads, each on its own thread with its own FileExDownloader, keeping at
 * most _Limit running at once. PrepareDownload pairs every source with the destination at the same
 * index and builds an unstarted thread and downloader for each pair. Start launches the first
 * ones, and each completion removes its pair from the pool and starts the next unstarted one in
 * its place. _threads and _instances are parallel lists, guarded with the counters by _lock. The
 * batch ends with DownloadCompleted(false) when the pool empties with no stop or failure, and with
 * DownloadCompleted(true) once a stopped or failed batch has no downloads left running.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Windows;
using Avalonia.Threading;

namespace CloudPackManager.Services
{
    public class DownloadManager
    {
        private readonly object _lock = new object();

        public object Tag;
	    /// <summary>
	    /// Parallel lists: the thread at each index runs the downloader at the same index, and both
	    /// are removed together.
	    /// </summary>
	    private ArrayList _threads;
	    private ArrayList _instances;
	
	    /// <summary>
	    /// Threads started and not yet completed. It is compared with _Limit when starting and with
	    /// zero to end a stopped run.
	    /// </summary>
	    private int _activeDownloadCount;
	    /// <summary>
	    /// Batch size set by PrepareDownload, used as the denominator of the total progress
	    /// percent.
	    /// </summary>
	    private int _totalFiles;
	    private int _downloadedFiles;

    	private bool _isDownloading;
        private bool _isStop;
        // The last downloads can finish together; only the first of them reports the end.
        private bool _isCompleted;

        private int _Limit;
        private string _destPath = "";
        private bool _isNoDownloadIfExist;

	    public delegate void _delDownloadStarting();
	    public delegate void _delDownloadProgress(int id, int percent);
        public delegate void _delDownloadTotalProgress(int percent);
        public delegate void _delDownloadCompleted(bool isCancel);

        public event _delDownloadStarting DownloadStarting = null;
	    public event _delDownloadCompleted DownloadCompleted = null;
	    public event _delDownloadProgress DownloadProgress = null;
	    public event _delDownloadTotalProgress DownloadTotalProgress = null;

        public string DestPath { get { return _destPath; } }
        public bool IsDwonloading { get { return _isDownloading; } }

        public DownloadManager(int limit, string destPath = "", bool isNoDownloadIfExist = false)
	    {
		    _Limit = limit;
            _destPath = destPath;
            _isNoDownloadIfExist = isNoDownloadIfExist;
	    }

        /// <summary>
        /// destPaths must have at least as many entries as sourcePaths, matched by index. Calling
        /// this again discards the previous pool and resets the counters.
        /// </summary>
        public void PrepareDownload(IList<string> sourcePaths, IList<string> destPaths)
	    {
		    int nIndex = 0;
		    _totalFiles = sourcePaths.Count;
		    _instances = new ArrayList();
		    _threads = new ArrayList();
		
		    _activeDownloadCount = 0;
		    _downloadedFiles = 0;
            _isCompleted = false;

            FileExDownloader downloader = null;
            foreach (string srcStr in sourcePaths)
            {
                string destStr = destPaths[nIndex];
                nIndex++;
                // Every downloader's events route to this manager's handlers, which use the
                // downloader's _Id to tell the downloads apart.
                downloader = new FileExDownloader(srcStr, destStr, _isNoDownloadIfExist);

                ThreadStart dlgStart = new ThreadStart(downloader.StartDownload);
                downloader.DownloadStarting += new FileExDownloader._delDownloadStarting(download_DownloadStarting);
                downloader.DownloadCompleted += new FileExDownloader._delDownloadCompleted(download_DownloadCompleted);
                downloader.DownloadProgress += new FileExDownloader._delDownloadProgress(download_DownloadProgress);

                // Threads are only created here; Start and StartDownload start them later. Each
                // thread is named after its source path.
                Thread thread = new Thread(dlgStart) { Name = srcStr };
                _threads.Add(thread);
                _instances.Add(downloader);
            }
        }
	
	    /// <summary>
	    /// Called under a finished file's completion to start the next unstarted downloader with
	    /// the finished one's id. With a fresh pool, DownloadProgress ids stay between 0 and _Limit
	    /// - 1. Example: with limit 3 and 10 files, ids are 0, 1 and 2, and when id 1 finishes, the
	    /// next file gets id 1.
	    /// </summary>
	    private void StartDownload(int id)
	    {
		    int nIndex = 0;
		    lock(_lock)
		    {
			    // An empty pool means every file has finished.
			    if(_instances.Count == 0)	
			    {
                    if (_isCompleted) return;
                    _isCompleted = true;
                    // A run stopped (or failed) while this file finished ends as stopped.
                    DownloadCompleted?.Invoke(_isStop);
                    _isDownloading = false;
				    return;
			    }
		
			    foreach(Thread thread in _threads)
			    {
				    FileExDownloader downloader = (FileExDownloader)_instances[nIndex];
				    // Only one downloader starts per completion, so the running count stays the
				    // same.
				    if(downloader._IsStarted == false)
				    {
					    downloader._Id = id;
					    thread.Start();
					    _activeDownloadCount++;
					    break;
				    }
				    nIndex++;
			    }
		    }
	    }

        public void Start()
	    {
            _isStop = false;
            try
            {
                int nIndex = 0;
                int nTotalFiles = 0;

                lock (_lock)
                {
                    nTotalFiles = _instances.Count;
                }

                if (nTotalFiles != 0)
                {
                    // Reported before the first file starts, so a run that ends at once still ends as not downloading.
                    DownloadStarting?.Invoke();

                    _isDownloading = true;

                    // A finished file leaves the lists under the lock, so they are walked under it too.
                    lock (_lock)
                    {
                        foreach (Thread thread in _threads)
                        {
                            FileExDownloader downloader = (FileExDownloader)(_instances[nIndex]);
                            if (downloader._IsStarted == false)
                            {
                                // The id is the downloader's pool index at start time.
                                downloader._Id = nIndex;
                                thread.Start();
                                _activeDownloadCount++;
                            }

                            // The check follows the increment, so with limit 3 the loop stops
                            // after the third start. A limit of 0 or less is never matched, and
                            // every file starts at once.
                            if (_activeDownloadCount == _Limit)
                                break;
                            nIndex++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }

        public void PauseAndResume()
	    {
	
	    }

        /// <summary>
        /// Starts nothing new and cancels nothing: running downloads continue, and the run ends
        /// when the last of them completes. If none is running, no completion event follows.
        /// </summary>
        public void Stop()
	    {
            lock(_lock)
            {
                _isStop = true;
                _isDownloading = false;
            }
	    }
	
	    private void download_DownloadProgress(FileExDownloader thread, int nPercent)
	    {
		    int nId = thread._Id;
            DownloadProgress?.Invoke(nId, nPercent);
	    }
		
	    private void download_DownloadCompleted(FileExDownloader thread, bool isSuccess,string err)
	    {
            try
            {
                lock (_lock)
                {
                    _activeDownloadCount--;
                    _downloadedFiles++;
                    // Removing the finished pair is what lets StartDownload detect the end through
                    // an empty pool.
                    removeFromInternalPool(thread);
                    // A file that failed ends the run like a stop, so the run is not reported as complete.
                    if (!isSuccess)
                    {
                        Assistant.LogToFile(thread.FileName + " --- " + err);
                        _isStop = true;
                    }
                }

                int id = thread._Id;

                if (_isStop == false)
                {
                    // Integer percent of finished files: 3 of 8 gives 300 / 8 = 37.
                    DownloadTotalProgress?.Invoke(_downloadedFiles * 100 / _totalFiles);

                    // The finished file's id is handed to the next download.
                    StartDownload(id);
                }
                else
                {
                    lock (_lock)
                    {
                        // Only the completion that brings the running count to zero ends a stopped
                        // run. Downloads that never started are dropped from the pool without
                        // running.
                        if (_activeDownloadCount == 0 && !_isCompleted)
                        {
                            _isCompleted = true;
                            removeAllFromInternalPool();
                            DownloadCompleted?.Invoke(true);
                            _isDownloading = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }
	
	    /// <summary>
	    /// Finds the downloader by reference and removes the thread at the same index, keeping the
	    /// parallel lists aligned. An unknown downloader leaves both lists unchanged.
	    /// </summary>
	    private void removeFromInternalPool(FileExDownloader thread)
	    {
		    int nIndex = 0;
		    foreach(object obj in _instances)
		    {
			    if(obj == thread)
			    {
				    _threads.Remove(_threads[nIndex]);
				    _instances.Remove(obj);
				    return;
			    }
			    nIndex++;
		    }
	    }
	
	    void removeAllFromInternalPool()
	    {
		    _instances.Clear();
		    _threads.Clear();
	    }

        void download_DownloadStarting(FileExDownloader thread)
        {
        }
    }
}
