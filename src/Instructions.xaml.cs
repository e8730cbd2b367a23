/*
 * Shows a help window whose OK button closes it; focus moves to that button once loaded so the
 * keyboard can dismiss it.
 */
using System.Windows;

namespace Elyza2013
{
    /// <summary>
    /// Interaction logic for Instructions.xaml
    /// </summary>
    public partial class Instructions : Window
    {
        public Instructions()
        {
            InitializeComponent();
        }

        private void HelpInstructionsOK(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void InstructionsDlgBox_Loaded(object sender, RoutedEventArgs e)
        {
            this.button1.Focus();
        }
    }
}
