/*
 * Fetches a list of files in order on a BackgroundWorker and lets the caller pause, resume or stop
 * between chunks. Start resets the shared state and launches downloadFiles, which walks the list
 * and calls downloadFile for each entry. Progress is kept on each DownloadFile and averaged by
 * TotalPercentage. Two ManualResetEvents link the threads: m_resumed gates the read loop, and
 * m_finished tells Stop that the worker has left the file loop. The volatile m_stopping flag ends
 * both loops and holds back ProgressChanged and Completed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace IXRARIX.Update
{
    // Downloads the queued files over HTTP one after another. The work runs on a BackgroundWorker,
    // so all events come back on the thread that called Start()...
    public class Downloader
    {
        public Downloader()
        {
            m_worker.WorkerReportsProgress = true;
            m_worker.DoWork += new DoWorkEventHandler(downloadFiles);
            m_worker.ProgressChanged += new ProgressChangedEventHandler(workerProgressChanged);
            m_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerCompleted);
        }

        public event EventHandler ProgressChanged;
        public event EventHandler StateChanged;
        public event EventHandler Completed;

        public List<DownloadFile> Files { get { return m_files; } }
        public DownloadFile CurrentFile { get { return m_currentFile; } }
        public bool IsBusy { get { return m_worker.IsBusy; } }
        public bool IsPaused { get { return m_paused; } }
        // Products check their setup files relative to the current directory, so files go there...
        public string LocalDirectory { get { return Directory.GetCurrentDirectory(); } }

        public void Start()
        {
            // Flags are cleared and m_resumed is signalled before the worker runs, or a run after
            // Pause or Stop would block or quit at once. m_finished is reset so that a later Stop
            // waits for this run.
            m_stopping = false;
            m_paused = false;
            m_resumed.Set();
            m_finished.Reset();
            // CurrentFile is primed so StateChanged handlers already see the first file. An empty
            // list leaves it null, and the worker then ends at once with Completed still raised.
            m_currentFile = m_files.Count > 0 ? m_files[0] : null;
            m_worker.RunWorkerAsync();
            OnEvent(StateChanged);
        }

        public void Pause()
        {
            // Resetting the gate makes the worker block after the chunk it is reading. The
            // connection is not closed.
            m_resumed.Reset();
            m_paused = true;
            OnEvent(StateChanged);
        }

        public void Resume()
        {
            m_paused = false;
            m_resumed.Set();
            OnEvent(StateChanged);
        }

        // Returns once the file being written is closed, so that it can be deleted right after...
        public void Stop()
        {
            if (m_worker.IsBusy)
            {
                // m_stopping is set before the gate opens, so a paused worker that wakes sees it
                // in its loop condition, disposes the output file and only then sets m_finished.
                // Stop does not wait for RunWorkerCompleted, so IsBusy can still be true just
                // after it returns.
                m_stopping = true;
                m_resumed.Set();
                m_finished.WaitOne();
            }
        }

        public int TotalPercentage()
        {
            if (0 == m_files.Count)
            {
                return 0;
            }
            double total = 0;
            foreach (DownloadFile file in m_files)
            {
                total += file.Percentage;
            }
            // A truncated mean of the files' percentages: files at 100, 50 and 0 give 150 / 3 =
            // 50, and files at 100 and 33.3 give 66.
            return (int)(total / m_files.Count);
        }

        private void downloadFiles(object sender, DoWorkEventArgs e)
        {
            try
            {
                foreach (DownloadFile file in m_files)
                {
                    if (m_stopping)
                    {
                        break;
                    }
                    m_currentFile = file;
                    try
                    {
                        downloadFile(file);
                    }
                    catch (Exception)
                    {
                        // A file that failed is reported at 100% with no file, and the next one comes...
                        if (File.Exists(file.Path))
                        {
                            File.Delete(file.Path);
                        }
                    }
                    // A file cut off by Stop keeps its partial percentage, and its partial file
                    // stays on disk; only finished or failed files are set to 100.
                    if (!m_stopping)
                    {
                        file.Percentage = 100;
                        m_worker.ReportProgress(TotalPercentage());
                    }
                }
            }
            finally
            {
                // Set in finally so that Stop is released even when something outside the per-file
                // catch throws.
                m_finished.Set();
            }
        }

        private void downloadFile(DownloadFile file)
        {
            file.Percentage = 0;
            WebRequest request = WebRequest.Create(file.Url);
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(file.Path))
            {
                // ContentLength is -1 when the server sends none; the file's percentage then stays
                // 0 until downloadFiles sets it to 100.
                long length = response.ContentLength;
                long done = 0;
                byte[] buffer = new byte[8192];
                int read;
                // Pause and Stop take effect between chunks...
                while (!m_stopping && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    int before = (int)file.Percentage;
                    if (length > 0)
                    {
                        file.Percentage = 100.0 * done / length;
                    }
                    // Progress is reported only when the whole-number percentage changes, which
                    // caps reports at about 100 per file. For example, 102400 bytes read in
                    // 8192-byte chunks move it from 0 to 8 on the first chunk.
                    if ((int)file.Percentage != before)
                    {
                        m_worker.ReportProgress(TotalPercentage());
                    }
                    // This returns at once while m_resumed is set. After Pause the worker blocks
                    // here with the response still open until Resume or Stop signals it.
                    m_resumed.WaitOne();
                }
            }
        }

        private void workerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The percentage carried in e is ignored; handlers read TotalPercentage or the files
            // themselves.
            if (!m_stopping)
            {
                OnEvent(ProgressChanged);
            }
        }

        private void workerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cleared so that IsPaused reads false after a run that was stopped while paused.
            m_paused = false;
            OnEvent(StateChanged);
            // A stopped run raises no Completed...
            if (!m_stopping)
            {
                OnEvent(Completed);
            }
        }

        private void OnEvent(EventHandler handler)
        {
            if (null != handler)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private BackgroundWorker m_worker = new BackgroundWorker();
        private List<DownloadFile> m_files = new List<DownloadFile>();
        private DownloadFile m_currentFile;
        /// <summary>
        /// Signalled means not paused, so it starts set.
        /// </summary>
        private ManualResetEvent m_resumed = new ManualResetEvent(true);
        /// <summary>
        /// Starts set; only Start resets it, and the worker sets it again when its file loop ends.
        /// </summary>
        private ManualResetEvent m_finished = new ManualResetEvent(true);
        private volatile bool m_paused;
        private volatile bool m_stopping;
    }
}
