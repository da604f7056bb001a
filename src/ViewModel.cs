using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics;
using System.IO;
using System.Net;
using IXRARIX.Update;
using Microsoft.Win32;

namespace NorneLor
{
    // This is the class behind the window: the products read from the info file, their downloads and installs...
    public class ViewModel
    {
        // Constructor reads the info file from the update server, one product a line...
        public ViewModel()
        {
            string info;
            using (WebClient client = new WebClient())
            {
                info = client.DownloadString("http://www.updates.example/ftp/install/products.txt");
            }

            foreach (string line in info.Split(new char[] { '\r', '\n' }))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                Product p = new Product(line.Split(','));

                if (!String.IsNullOrEmpty(p.UninstallKey))
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + p.UninstallKey))
                    {
                        object version = (null != key) ? key.GetValue("DisplayVersion") : null;
                        if (null != version)
                        {
                            p.SetInstalledVersion(version.ToString());
                        }
                    }
                }

                // A setup left over from an earlier run can be installed right away...
                FileInfo fI = new FileInfo(LocalPath(p));
                if (Product.ProductStatus.Current != p.Status && fI.Exists && fI.Length > 0)
                {
                    p.SetupForInstall();
                }
                m_products.Add(p);
            }
        }

        public List<Product> Products { get { return m_products; } }
        public Downloader Downloader { get { return m_downloader; } }
        public bool HaveSetupsToInstall { get { return m_products.Any(p => p.ShouldInstall); } }

        // Queues each product that needs it and starts the downloader; false if there was none...
        public bool StartDownloads()
        {
            foreach (Product p in m_products.Where(p => p.ShouldDownloadUpdate))
            {
                DownloadFile file = new DownloadFile(p.SetupFile, LocalPath(p));
                m_downloader.Files.Add(file);
                m_downloads.Add(file, p);
            }
            if (0 == m_downloads.Count)
            {
                return false;
            }
            m_downloader.Start();
            return true;
        }

        public void UpdateProductProgress()
        {
            foreach (KeyValuePair<DownloadFile, Product> download in m_downloads)
            {
                download.Value.PercentDownloaded = download.Key.Percentage;
            }
        }

        // Runs the downloaded setup through the shell, so that it may ask for elevation...
        public bool InstallUpdates(Product p)
        {
            if (!p.ShouldInstall)
            {
                return true;
            }
            ProcessStartInfo info = new ProcessStartInfo(LocalPath(p));
            info.UseShellExecute = true;
            using (Process setup = Process.Start(info))
            {
                setup.WaitForExit();
                if (0 != setup.ExitCode)
                {
                    return false;
                }
            }
            p.SetAsCurrent();
            return true;
        }

        private string LocalPath(Product p)
        {
            return Path.Combine(m_downloader.LocalDirectory, p.LocalSetupFile);
        }

        private List<Product> m_products = new List<Product>();
        private Downloader m_downloader = new Downloader();
        private Dictionary<DownloadFile, Product> m_downloads = new Dictionary<DownloadFile, Product>();
    }
}
