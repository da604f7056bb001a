using System;

namespace IXRARIX.Update
{
    // One file of the download queue: where it comes from, where it goes and how far it got...
    public class DownloadFile
    {
        public DownloadFile(string url, string path)
        {
            m_url = url;
            m_path = path;
        }

        public string Url { get { return m_url; } }
        public string Path { get { return m_path; } }
        // 0 to 100; a file that failed is reported at 100 too, its partial file deleted...
        public double Percentage { get; set; }

        private string m_url;
        private string m_path;
    }
}
