/*
 * At startup, when the LoadPreviousSettings flag is set, settings saved by an earlier install are
 * pulled into the current ones once.
 */
using System;
using System.Linq;
using System.Windows;

namespace Elyza2013
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
            {
            //
            // Upgrade saved settings from previous installs
            //

            if (Elyza2013.Properties.Settings.Default.LoadPreviousSettings)
                {
                try
                    {
                    Elyza2013.Properties.Settings.Default.Upgrade();
                    // Cleared and saved so later starts skip the upgrade; any failure is swallowed
                    // and startup continues.
                    Elyza2013.Properties.Settings.Default.LoadPreviousSettings = false;
                    Elyza2013.Properties.Settings.Default.Save();
                    }
                catch (Exception) { }
                }

            }
        }
    }
