/*
 * Holds one product parsed from a line of fields, with its available and installed versions,
 * download progress and install status, and raises change notices for a bound view. The
 * constructor builds download and image addresses from the fields. SetInstalledVersion then picks
 * Current or Old by comparing versions, ToggleForced switches in and out of Force, and setting
 * PercentDownloaded near 100 checks the local setup file to choose Ready or Failed. ShouldInstall
 * and ShouldDownloadUpdate read the status, and StatusText maps it to display text.
 */
using System;
using System.Linq;

using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.IO;

namespace NorneLor
{
    //This is the class representing an product with file name (where it can be downloaded from)/version/status ...
    // It is bindable through INotifyPropertyChanged for a WPF front end...
    public class Product : INotifyPropertyChanged
    {
        // Constructor takes a array of strings as would be read from info file...
        public Product(string[] _fields)
        {
            // Fields are positional: 0 id, 1 available version, 2 name, 3 setup path, 4 logo file,
            // 5 release notes page, 6 optional uninstall key; fewer than six fields throws
            // IndexOutOfRangeException.
            m_id = _fields[0].Trim();
            m_name = _fields[2].Trim();
            // Starts with no installed version and as Trial until SetInstalledVersion is called.
            m_installedVersion = "";
            m_status = ProductStatus.Trial;
            m_availableVersion = _fields[1].Trim();
            m_setupFile = "http://www.updates.example/ftp/install/" + _fields[3].Trim();

            string sFile = _fields[3];
            string[] pathParts = sFile.Split(new char[] { '/', '\\' });
            // For "win/setup.exe" this takes "setup.exe"; only the second segment is kept, so
            // "a/b/c.exe" gives "b", and a name without separators is used whole.
            if (pathParts.Length >= 2)
            {
                m_localSetupFile = pathParts[1].Trim();
            }
            else
            {
                m_localSetupFile = _fields[3].Trim();
            }

            m_percentDownloaded = 0;

            string sLogoFileC = "http://www.updates.example/images/" + _fields[4].Trim();
            // Property changes must sit between BeginInit and EndInit; DecodePixelWidth 16 decodes
            // the image at 16 pixels wide, keeping its aspect ratio.
            m_logo.BeginInit();
            m_logo.UriSource = new Uri(sLogoFileC);
            m_logo.DecodePixelWidth = 16;
            m_logo.EndInit();

            string sURI = "http://www.updates.example/downloads/release-notes/" + _fields[5].Trim();
            m_releaseNotesUri = new Uri(sURI);

            // The uninstall key is optional and stays null when the seventh field is missing.
            if (_fields.Length >= 7)
            {
                m_UninstallKey = _fields[6].Trim();
            }
        }


        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(String propertyName)
        {
            // Copies the handler first so a subscriber removed between the null check and the call
            // can't cause a NullReferenceException.
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (null != propertyChanged)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        // The following are the read-only properties...
        public string Id { get { return m_id; } }
        public BitmapImage Logo { get { return m_logo; } }
        public string Name { get { return m_name; } }
        public string InstalledVersion 
        { 
            get { return m_installedVersion; } 
            set 
            {
                m_installedVersion = value; 
                OnPropertyChanged("InstalledVersion");
            }
        }
        public string AvailableVersion { get { return m_availableVersion; } }
        public string SetupFile { get { return m_setupFile; } }
        public string LocalSetupFile { get { return m_localSetupFile; } }
        public String UninstallKey { get { return m_UninstallKey; } }
        public double PercentDownloaded
        {
            get { return m_percentDownloaded; }
            set
            {
                m_percentDownloaded = value;
                // If this is 100... it either means it downloaded fine or failed... because we are verifying... 
                if (m_percentDownloaded >= 99.9)
                {
                    ProductStatus newStatus = ProductStatus.Failed;
                    // The file name is relative, so FileInfo resolves it against the process's
                    // current directory; an existing but empty file still counts as Failed.
                    FileInfo fI = new FileInfo(m_localSetupFile);
                    if (fI.Exists && fI.Length > 0)
                    {
                        newStatus = ProductStatus.Ready;
                    }
                    // Going through Status raises the StatusText notice before the
                    // PercentDownloaded one.
                    Status = newStatus;
                }
                OnPropertyChanged("PercentDownloaded");
            }
        }
        public enum ProductStatus
        {
            Old,
            Current,
            Ready,
            Trial,
            Failed,
            Force
        }

        public bool ShouldInstall
        {
            get
            {
                return (ProductStatus.Ready == m_status);
            }
        }
        public bool ShouldDownloadUpdate
        {
            get
            {
                if ((ProductStatus.Old == m_status) || (ProductStatus.Force == m_status))
                {
                    return true;
                }
                return false;
            }
        }

        public void SetupForInstall()
        {
            Status = ProductStatus.Ready;
        }
        public void SetAsCurrent()
        {
            InstalledVersion = m_availableVersion;
            Status = ProductStatus.Current;
            // Resetting to 0 stays below the 99.9 threshold, so it doesn't recheck the file or
            // change the status again.
            PercentDownloaded = 0;
        }
        
        public void SetInstalledVersion(string sIV)
        {
            // Writes the fields directly, so no change notice is raised here.
            m_installedVersion = sIV;
            m_status = ProductStatus.Current;
            // Versions such as 9.0 and 10.0 compare by number; text that is no version compares as text.
            Version installed, available;
            int order = (Version.TryParse(m_installedVersion, out installed) && Version.TryParse(m_availableVersion, out available))
                ? installed.CompareTo(available) : m_installedVersion.CompareTo(m_availableVersion);
            // Only a result of -1 marks Old; e.g. installed 9.0 against available 10.0 gives -1
            // and Old, while an equal or newer version stays Current.
            if (-1 == order)
            {
                m_status = ProductStatus.Old;
            }
        }
        public void ToggleForced()
        {
            // The status before forcing is kept in m_previousStatus; if Force was set through
            // Status instead, reverting restores the last saved value, which is Old by default.
            if (ProductStatus.Force == m_status)
            {
                // Revert...
                Status = m_previousStatus;
            }
            else
            {
                // Save and set force...
                m_previousStatus = m_status;
                Status = ProductStatus.Force;
            }
        }

        public ProductStatus Status
        {
            get { return m_status; }
            set
            {
                m_status = value;
                // Only StatusText is notified; Status, ShouldInstall and ShouldDownloadUpdate get
                // no notice of their own.
                OnPropertyChanged("StatusText");
            }
        }

        public string StatusText
        {
            get 
            {
                switch (m_status)
                {
                    case ProductStatus.Old: return "Needed";
                    case ProductStatus.Current: return "OK";
                    case ProductStatus.Ready: return "Install";
                    case ProductStatus.Trial: return "Try it!";
                    case ProductStatus.Failed: return "Error";
                    case ProductStatus.Force: return "Forced";
                }
                // Reached only if m_status holds a value outside the enum, such as a cast integer.
                return "OK";
            }
        }
        public Uri ReleaseNotesUri { get { return m_releaseNotesUri; } }

        private string m_id;
        private string m_name;
        private string m_setupFile;
        private string m_localSetupFile;
        private string m_installedVersion;
        private string m_availableVersion;
        private System.Uri m_releaseNotesUri;
        /// <summary>
        /// Created with the object so the constructor can configure it in place.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage m_logo = new System.Windows.Media.Imaging.BitmapImage();
        private double m_percentDownloaded;
        private ProductStatus m_status;
        private ProductStatus m_previousStatus;
        private string m_UninstallKey;
    }
}
