/*
 * Shows an About dialog that appends a version string from the calling assembly to a text block,
 * opens clicked links in a separate process, focuses its button on load and closes on OK.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Diagnostics; 


namespace Elyza2013
{
    /// <summary>
    /// Interaction logic for HelpAbout.xaml
    /// </summary>
    public partial class HelpAbout : Window
    {
        public HelpAbout()
            {
            InitializeComponent();
            // The version is read from the assembly that called this constructor, which need not
            // be the one defining this window.
            textBlock1.Inlines.Add(new Run("Version " + System.Reflection.Assembly.GetCallingAssembly().GetName().Version.ToString()));
            }


        private void HelpAboutOK(object sender, RoutedEventArgs e)
            {
            this.Close();
            }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
            {
            // Starts the link's URI as a separate process instead of navigating within this
            // window.
            Process.Start(e.Uri.ToString());
            }

        private void HelpAboutDlgBox_Loaded(object sender, RoutedEventArgs e)
            {
            // Focusing here lets the keyboard act on the button at once.
            this.button1.Focus();
            }

        }
}
