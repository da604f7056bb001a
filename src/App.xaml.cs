using System;
using System.Windows;
using System.Windows.Threading;

namespace NorneLor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // HandleCrash shows the message, mails the report and shuts the application down.
            IXRARIX.Core.WPFCrashHandler.HandleCrash(this, e.Exception.ToString(),
                Environment.UserDomainName, Environment.UserName);
            e.Handled = true;
        }
    }
}
