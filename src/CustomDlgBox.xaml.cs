/*
 * Shows a two-line message dialog whose icon reflects the message kind; the caller passes both
 * lines and a type string, and the OK button closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Elyza2013
{
    /// <summary>
    /// Interaction logic for CustomDlgBox.xaml
    /// </summary>
    public partial class CustomDlgBox : Window
    {
        public CustomDlgBox(String Line1, String Line2, String MsgType)
            {
            InitializeComponent();
            Msg1.Text = Line1;
            Msg2.Text = Line2;

            // Exactly one of the three icons stays visible; "Error" and "Info" match
            // case-sensitively, and any other string, including null, falls to the warning icon.
            switch (MsgType)
                {
                case "Error":
                    ImageInfo.Visibility = Visibility.Hidden;
                    ImageWarn.Visibility = Visibility.Hidden;
                    ImageError.Visibility = Visibility.Visible;
                    break;
                case "Info":
                    ImageError.Visibility = Visibility.Hidden;
                    ImageWarn.Visibility = Visibility.Hidden;
                    ImageInfo.Visibility = Visibility.Visible;
                    break;
                default:
                    ImageInfo.Visibility = Visibility.Hidden;
                    ImageError.Visibility = Visibility.Hidden;
                    ImageWarn.Visibility = Visibility.Visible;
                    break;
                }
            }

        private void BoxOK(object sender, RoutedEventArgs e)
            {
            this.Close();
            }

        /// <summary>
        /// Focusing OK once the window has loaded lets the keyboard dismiss the dialog without a
        /// click.
        /// </summary>
        private void CustomDlgBox_Loaded(object sender, RoutedEventArgs e)
            {
            this.OKbutton.Focus();
            }
        }
}
