/*
 * Runs an update window and a crash reporter. The window binds its product list to a ViewModel and
 * hooks the ViewModel's Downloader events to a progress bar and buttons. Use moves from Download,
 * through progress and pause/resume, to Install, which runs InstallUpdates for each product and
 * then closes the window. Release notes and help share one notes grid that is swapped with the
 * main grid. WPFCrashHandler shows a stop message, mails a cut-down call stack with the OS
 * version, and then shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using IXRARIX.Update;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Documents;

namespace NorneLor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built when the field is initialised, so it exists before the constructor hooks its
        /// Downloader events and binds Products.
        /// </summary>
        private ViewModel m_ViewModel = new ViewModel();

        public MainWindow()
        {
            InitializeComponent();
            // The list is bound to the Products collection, and productList_MouseDoubleClick later
            // casts SelectedItem back to Product.
            productList.DataContext = m_ViewModel.Products;

            // attach handlers to our download events
            // note we don't know exactly how many downloads we will have
            // until button "Check Now" is clicked.
            m_ViewModel.Downloader.ProgressChanged += new EventHandler(showDownloadProgress);
            // StateChanged only updates button captions and bar visibility, while Completed moves
            // the window on to the install stage.
            m_ViewModel.Downloader.StateChanged += new EventHandler(downloadStateChanged);
            m_ViewModel.Downloader.Completed += new EventHandler(downloadCompleted);

            // hide the notes grid
            notesGrid.Visibility = Visibility.Collapsed;

            // enable install right away if we already have some setup file to install
            if (m_ViewModel.HaveSetupsToInstall)
            {
                // Otherwise installButton is enabled only by downloadCompleted.
                installButton.IsEnabled = true;
            }
        }

        private void OnClosed(object sender, RoutedEventArgs e)
        {
            if (m_ViewModel.Downloader.IsBusy)
            {
                // stop the download and drop the partial file
                string partialFile = m_ViewModel.Downloader.CurrentFile.Path;
                // The path is read before Stop is called, and the delete runs only if the file
                // exists, so a missing file raises no exception.
                m_ViewModel.Downloader.Stop();
                if (File.Exists(partialFile))
                {
                    File.Delete(partialFile);
                }
            }
            Close();
        }

        private void downloadCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // StartDownloads returns false when nothing starts, and then the window is left as it
            // was. On true the bar is reset to a 0–100 range, because showDownloadProgress writes
            // a plain percentage into it.
            if (m_ViewModel.StartDownloads())
            {
                downloadProgressBar.Value = 0;
                downloadProgressBar.Minimum = 0;
                downloadProgressBar.Maximum = 100;
                downloadProgressBar.Visibility = Visibility.Visible;

                pauseResumeButton.IsEnabled = true;
                // The button stays disabled from here on, and downloadCompleted disables it again,
                // so one window can start downloads only once.
                downloadCancelButton.IsEnabled = false;
            }
        }

        private void showDownloadProgress(object sender, EventArgs e)
        {
            // TotalPercentage is read once for the caption and again for the bar. For example, 42
            // gives the caption "42%" and the bar at 42 out of the 0–100 range set in
            // downloadCancelButton_Click.
            string pcString = m_ViewModel.Downloader.TotalPercentage().ToString() + "%";
            downloadCancelButton.Content = pcString;
            downloadProgressBar.Value = m_ViewModel.Downloader.TotalPercentage();

            // trigger a rebind to DataGridView so that our current progress is updated
            m_ViewModel.UpdateProductProgress();
        }

        private void downloadStateChanged(object sender, EventArgs e)
        {
            // switch the button right away
            if (!m_ViewModel.Downloader.IsBusy)
            {
                // Hidden rather than Collapsed, so the bar keeps its layout space. The underscore
                // marks the WPF access key.
                downloadCancelButton.Content = "_Download Updates";
                downloadProgressBar.Visibility = Visibility.Hidden;
            }

            // The caption follows IsPaused on every state change, so pauseResumeButton_Click can
            // act on the flag alone.
            if (m_ViewModel.Downloader.IsPaused)
            {
                pauseResumeButton.Content = "_Resume";
            }
            else
            {
                pauseResumeButton.Content = "_Pause";
            }
        }

        private void pauseResumeButton_Click(object sender, RoutedEventArgs e)
        {
            // The action depends only on the current IsPaused. The caption is not changed here and
            // waits for the next StateChanged.
            if (m_ViewModel.Downloader.IsPaused)
            {
                m_ViewModel.Downloader.Resume();
            }
            else
            {
                m_ViewModel.Downloader.Pause();
            }
        }

        private void downloadCompleted(object sender, EventArgs e)
        {
            // Download and pause both end disabled, which leaves install as the only next step.
            pauseResumeButton.IsEnabled = false;
            downloadCancelButton.Content = "_Download Updates";
            downloadCancelButton.IsEnabled = false;
            installButton.IsEnabled = true;
            downloadProgressBar.Visibility = Visibility.Hidden;

            // Enable install if we have any setup/patch file
            installButton.IsEnabled = m_ViewModel.HaveSetupsToInstall;
        }

        private void installButton_Click(object sender, RoutedEventArgs e)
        {
            // Close and install are disabled while the loop runs, so neither a second install nor
            // a close can start mid-run. The bar turns indeterminate because InstallUpdates
            // reports no percentage.
            installButton.IsEnabled = false;
            closeButton.IsEnabled = false;
            downloadProgressBar.Visibility = Visibility.Visible;
            downloadProgressBar.IsIndeterminate = true;

            try
            {
                // A false result shows a warning for that product and the loop goes on to the next
                // one. A thrown exception skips the remaining products and shows one general
                // warning instead.
                foreach (var p in m_ViewModel.Products)
                {
                    if (!m_ViewModel.InstallUpdates(p))
                    {
                        string message = string.Format("{0} failed to install properly, you might wish to uninstall first, and manually run the setup program.",
                            p.Name);
                        MessageBox.Show(Application.Current.MainWindow, message, this.Title,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception)
            {
                string message = "At least one setup process has failed, you might wish to manually run your downloaded setup(s).";
                MessageBox.Show(Application.Current.MainWindow, message, this.Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Both the normal and the exception path arrive here, so the bar and the close button
            // are always restored before the final message and Close.
            downloadProgressBar.IsIndeterminate = false;
            downloadProgressBar.Visibility = Visibility.Hidden;
            closeButton.IsEnabled = true;

            MessageBox.Show(Application.Current.MainWindow, "The updates are now installed. Have a nice day!", this.Title,
                MessageBoxButton.OK, MessageBoxImage.Information);

            this.Close();
        }

        private void visitWebClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // explorer.exe is started with the web address as its argument. Any exception from
                // Start falls through to the Stop message below.
                Process vp = new Process();
                vp.StartInfo.FileName = "explorer.exe";
                vp.StartInfo.Arguments = "http://www.updates-vendor.example/downloads";
                vp.Start();
            }
            catch 
            {
                MessageBox.Show(Application.Current.MainWindow, 
                    "Sorry, We cannot launch browser from elevated app, visit www.updates-vendor.example yourself, please!", 
                    this.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        private void viewFilesClick(object sender, RoutedEventArgs e)
        {
            // Process.Start is given the downloader's local folder path, and the shell opens that
            // folder.
            Process.Start(m_ViewModel.Downloader.LocalDirectory);
        }

        private void viewReleaseNotesClick(object sender, RoutedEventArgs e)
        {
            // Only a Hyperlink sender carries a NavigateUri. Any other sender leaves both grids
            // unchanged.
            Hyperlink hyperlink = sender as Hyperlink;

            if (null != hyperlink)
            {
                notesGrid.Visibility = Visibility.Visible;
                mainGrid.Visibility = Visibility.Collapsed;
                // The Frame navigates to the hyperlink's target inside the notes grid, in place of
                // the main grid.
                releaseNotesFrame.Source = hyperlink.NavigateUri;
            }
        }

        private void backButtonClick(object sender, RoutedEventArgs e)
        {
            // The Frame's content is left as it is. The next notes or help call replaces it.
            mainGrid.Visibility = Visibility.Visible;
            notesGrid.Visibility = Visibility.Collapsed;
        }

        private void productList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A null result, whether from no selection or a non-Product item, makes the
            // double-click do nothing.
            Product product = productList.SelectedItem as Product;

            if (null != product)
            {
                product.ToggleForced();
            }
        }

        private void OnShowHelp(object sender, RoutedEventArgs e)
        {
            // Help reuses the notes grid. Setting Frame.Content to a string replaces any
            // release-notes page shown before.
            notesGrid.Visibility = Visibility.Visible;
            mainGrid.Visibility = Visibility.Collapsed;
            String helpContent = "\r\n\r\n* Launch NorneLor.exe with 'Run As Administrator' to avoid multiple UAC prompts.\r\n";
            helpContent+= "* Click on the available build number to understand product changes.\r\n";
            helpContent += "* Click 'View setup files' to access downloads for backup or cleanup.\r\n";
            helpContent += "* Double-click on a product name to force it to download.\r\n";
            releaseNotesFrame.Content = helpContent;
        }
    }
}

namespace IXRARIX.Core
{
    /// <summary>
    /// Static helper for a fatal error. It tells the user, tries to mail a report, and then shuts
    /// down the current application.
    /// </summary>
    public class WPFCrashHandler
    {
        /// <summary>
        /// The steps run in order: the message box blocks until it is dismissed, then ReportCrash
        /// runs, then Shutdown. Both app.MainWindow and its Title must be non-null, because both
        /// are read.
        /// </summary>
        public static void HandleCrash(System.Windows.Application app, 
            string callStack, String company, String engineer)
        {
            System.Text.StringBuilder message = new System.Text.StringBuilder();
            message.AppendFormat("We're sorry. {0} has failed and will now exit.", app.MainWindow.Title);
            message.Append(" A defect-report will be emailed to Northwind Engineering, Inc.");
            System.Windows.MessageBox.Show(message.ToString(),
                app.MainWindow.Title,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);

            // send crash report
            ReportCrash(app, callStack, company, engineer);

            // Shut it down
            System.Windows.Application.Current.Shutdown();
        }

        private static void ReportCrash(System.Windows.Application app, 
            string callStack, String company, String engineer)
        {
            var client = new System.Net.Mail.SmtpClient("mail.updates-vendor.example");
            // The mail account's password is set where the program is installed, in NorneLor.exe.config.
            client.Credentials = new System.Net.NetworkCredential("crash-report",
                System.Configuration.ConfigurationManager.AppSettings["SmtpPassword"]);
            // Credentials and SSL are set before Send. The only value read from configuration is
            // the password.
            client.EnableSsl = true;

            // The same address is used as both sender and recipient.
            String crashAddress = "crash-report@updates-vendor.example";
            var from = new System.Net.Mail.MailAddress(crashAddress);
            var to = new System.Net.Mail.MailAddress(crashAddress);
            System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage(from, to);

            // Crash product name + version, Os version
            string productName = app.MainWindow.Title;
            // The product name is the title text before its first space, so "NorneLor Updater"
            // gives "NorneLor". A title with no space, or one that starts with a space, is used
            // whole.
            int spaceAt = app.MainWindow.Title.IndexOf(' ');
            if (spaceAt > 0 && spaceAt < app.MainWindow.Title.Length)
            {
                productName = productName.Remove(spaceAt);
            }

            // This is the version of the assembly that contains this class, taken from its
            // assembly name.
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The subject holds, separated by commas, the product name and version, then the
            // company and engineer strings as given by the caller.
            message.Subject = String.Format("Crash: {0} {1}, {2}, {3}", productName, version,
                company, engineer);

            // message body from call stack + Operating System
            OperatingSystem os = Environment.OSVersion;
            String osString = String.Format("Operating System: {0}", os.VersionString);

            // Cap the stack length at 750 characters before cutting it below.
            int strLength = callStack.Length;
            if (strLength > 750)
                strLength = 750;
            // Substring keeps the first strLength characters, so the body carries at most 750
            // characters of stack; a 2000-character stack is cut to 750, and a shorter one is kept
            // whole because strLength then equals its length. An empty stack skips Substring and
            // passes through unchanged.
            String shortCallStack = strLength >0 ? callStack.Substring(0, strLength) : callStack;
            System.Text.StringBuilder body = new System.Text.StringBuilder();
            // The body is the OS line, a blank line, and then the cut stack after a leading space.
            body.AppendFormat("{0}\n\n {1}", osString,shortCallStack);
            message.Body = body.ToString();

            try
            {
                // Only SmtpException is caught and dropped, so a failed send still lets
                // HandleCrash reach Shutdown. Any other exception type leaves ReportCrash, and the
                // finally block still disposes the message.
                client.Send(message);
            }
            catch (System.Net.Mail.SmtpException )
            {
            }
            finally
            {
                message.Dispose();
            }
        }
    }
}
