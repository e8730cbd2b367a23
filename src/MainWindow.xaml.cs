/*
 * Drives the main window of an app built on the Lync client model. It keeps a single running
 * instance, copies saved user options into both the checkboxes and GlobalVar flags, and shows
 * connection status, active conversation participants and a timestamped event log. A
 * LyncController raises client-state, controller-state, participant and log events, and each
 * handler for participants and logging marshals its work onto the window's Dispatcher before
 * touching bound collections. UpdateConnectionStatus turns a state name into coloured text and
 * starts one of two DispatcherTimers, whose ticks re-read the status or re-initialise the
 * controller. Closing the window only minimises it; the process ends through the Exit menus, which
 * set _OkToClose and dispose the tray icon before Close.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Elyza2013.Properties;
using System.Windows.Threading;
using System.Threading;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Security.Cryptography;

using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Extensibility;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace Elyza2013
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Win32 ShowWindow command values. SW_RESTORE activates a minimised or hidden window and
        /// returns it to its earlier size and position.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_SHOWNOACTIVATE = 4;
        private const int SW_SHOW = 5;
        private const int SW_RESTORE = 9;
        private const int SW_SHOWDEFAULT = 10;

        /// <summary>
        /// Backing list for the event log view; it is created in MainWindow_Loaded, so log calls
        /// made before then reach a null collection.
        /// </summary>
        private ElyzaEventCollection _events;
        private Dictionary<string, ConversationWindow> _activeConversationWindows = new Dictionary<string, ConversationWindow>();
        /// <summary>
        /// Participant names bound to the active conversations list. As an ObservableCollection
        /// bound to a WPF list, it is changed only inside Dispatcher.Invoke on the UI thread.
        /// </summary>
        private ObservableCollection<string> _activeConversationParticipant = new ObservableCollection<string>();
        private LyncController _controller = new LyncController();
        /// <summary>
        /// Matches UpdateConnectionStatus so the method can re-queue itself on the UI thread
        /// through BeginInvoke.
        /// </summary>
        private delegate void UpdateConnectionStatusDelegate(string s);
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        public System.Windows.Forms.ContextMenu contextMenu = new System.Windows.Forms.ContextMenu();
        /// <summary>
        /// Last window state other than Minimized (Normal or Maximized), used when the window is
        /// brought back from the tray.
        /// </summary>
        private WindowState _storedWindowState = WindowState.Normal;
        /// <summary>
        /// One-shot timer started on "Signing Out": after 3 seconds it stops itself and re-reads
        /// the client state.
        /// </summary>
        private DispatcherTimer _DispatcherTimer_ReTestStatus = new DispatcherTimer();
        /// <summary>
        /// Retry timer started on "Signed Out", "Unknown" or "Not Running": it fires every 5
        /// seconds until a read of WhoAmI succeeds.
        /// </summary>
        private DispatcherTimer _DispatcherTimer_ReTestClient = new DispatcherTimer();
        /// <summary>
        /// Once set, the tray balloon is not shown again; nothing clears it, so the balloon appears
        /// at most once per run.
        /// </summary>
        private bool _SuppressBalloonTip = false;
        /// <summary>
        /// Gate for MainWindow_Closing: while false, a close request is cancelled and the window is
        /// minimised instead.
        /// </summary>
        private bool _OkToClose = false;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, Int32 nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public MainWindow()
        {
            // Handlers are attached after InitializeComponent so the controls they use already
            // exist.
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
            this.SizeChanged += new SizeChangedEventHandler(MainWindow_SizeChanged);

            _notifyIcon = new System.Windows.Forms.NotifyIcon();
            _notifyIcon.BalloonTipText = "Click the tray icon to restore.";
            _notifyIcon.BalloonTipTitle = "Elyza 2013";
            _notifyIcon.Text = "Elyza 2013";
            // A click on the tray icon runs the same handler as the Open menu item.
            _notifyIcon.Click += new EventHandler(m_notifyIcon_Click);
            _notifyIcon.Icon = Elyza2013.Properties.Resources.elyza2;
            _notifyIcon.ContextMenu = contextMenu;

            //menu element for the context menu
            contextMenu.MenuItems.Add("&Open", new EventHandler(m_notifyIcon_Click));
            contextMenu.MenuItems.Add("E&xit", new EventHandler(contextmnuExit_Click));

            // DefaultItem makes Open the bold default entry of the tray menu.
            contextMenu.MenuItems[0].DefaultItem = true;

            _controller.ClientStateChanged += new EventHandler<LyncClientStateChangeEventArgs>(_controller_ClientStateChanged);
            _controller.ControllerStateChanged += new EventHandler<LyncControllerStateChangeEventArgs>(_controller_ControllerStateChanged);
            _controller.ConversationParticipantAdded += new EventHandler(_controller_ConversationParticipantAdded);
            _controller.ConversationParticipantRemoved += new EventHandler(_controller_ConversationParticipantRemoved);
            _controller.ConversationParticipantClear += new EventHandler(_controller_ConversationParticipantClear);

            _controller.LogThis += new EventHandler<LoggerEventArgs>(_controller_LogThis);

            _DispatcherTimer_ReTestStatus.Tick += new EventHandler(_DispatcherTimer_ReTestStatus_Tick);
            // new TimeSpan(0, 0, 3) is hours, minutes, seconds, so this tick fires 3 seconds after
            // Start.
            _DispatcherTimer_ReTestStatus.Interval = new TimeSpan(0, 0, 3);
            _DispatcherTimer_ReTestClient.Tick += new EventHandler(_DispatcherTimer_ReTestClient_Tick);
            _DispatcherTimer_ReTestClient.Interval = new TimeSpan(0, 0, 5);

            //This code allows me to catch any .Net exceptions caused in this project so that I can debug other people's issues easier.
            System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            // CatchException sends Windows Forms thread exceptions to the ThreadException handler
            // instead of the default error dialog. Exceptions on other threads still reach the
            // AppDomain handler below.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        /// <summary>
        /// Runs once after the window is shown. It exits early through Kill if another copy is
        /// running, then loads settings, initialises the controller and binds the two lists. The
        /// order matters because the lists are bound only after _events exists.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hWnd = IntPtr.Zero;

            //find out if this app is already running
            string currentProcess = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            Process currentP = System.Diagnostics.Process.GetCurrentProcess();
            // GetProcessesByName includes this process, so the loop skips it by Id. It also
            // compares the executable path, so a different program sharing the name is ignored.
            Process[] localByName = System.Diagnostics.Process.GetProcessesByName(currentProcess);
            foreach (Process p in localByName)
            {
                try
                {
                    //compare the current process with others looking by name
                    if ((p.Id != currentP.Id) && (p.MainModule.FileName == currentP.MainModule.FileName))
                    {
                        //get the hWnd for the existing app
                        hWnd = p.MainWindowHandle;
                        SetForegroundWindow(hWnd);
                        // ShowWindow returns false when the other window was not visible before
                        // the call, for example when it was hidden in the tray. Only then is the
                        // warning dialog shown. In both cases this process is then killed.
                        if (!ShowWindow(hWnd, SW_RESTORE))
                        {
                            CustomDlgBox wc1 = new CustomDlgBox("Another instance of Elyza 2013", "is already running", "Warn");
                            wc1.Owner = Application.Current.MainWindow;
                            wc1.ShowDialog();
                        }
                        Process.GetCurrentProcess().Kill();
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    CustomDlgBox wc1 = new CustomDlgBox("Another instance of Elyza 2013", "is already running", "Warn");
                    wc1.Owner = Application.Current.MainWindow;
                    wc1.ShowDialog();
                    Process.GetCurrentProcess().Kill();
                }
            }

            // Each setting is written to its checkbox and, for all but MinimiseToTray, to the
            // matching GlobalVar flag. GlobalVar therefore holds the saved values before the
            // controller is initialised.
            if (Settings.Default.MinimiseToTray)
            {
                chkMinimiseToTray.IsChecked = true;
            }
            else
            {
                chkMinimiseToTray.IsChecked = false;
            }
            if (Settings.Default.BlockFederation)
            {
                chkBlockFederation.IsChecked = true;
                GlobalVar.BlockFederation = true;
            }
            else
            {
                chkBlockFederation.IsChecked = false;
                GlobalVar.BlockFederation = false;
            }

            if (Settings.Default.EnableELIZA)
            {
                chkEnableEliza.IsChecked = true;
                GlobalVar.EnableELIZA = true;
            }
            else
            {
                chkEnableEliza.IsChecked = false;
                GlobalVar.EnableELIZA = false;
            }

            if (Settings.Default.ElizaIsTyping)
            {
                chkElizaIsTyping.IsChecked = true;
                GlobalVar.ElizaIsTyping = true;
            }
            else
            {
                chkElizaIsTyping.IsChecked = false;
                GlobalVar.ElizaIsTyping = false;
            }

            if (Settings.Default.EnableRemoteControl)
            {
                chkEnableRemoteControl.IsChecked = true;
                GlobalVar.EnableRemoteControl = true;
            }
            else
            {
                chkEnableRemoteControl.IsChecked = false;
                GlobalVar.EnableRemoteControl = false;
            }

            // Init runs before WhoAmI is read below. If the client cannot be reached, the domain
            // line falls back to the generic text.
            _controller.Init();
            _events = new ElyzaEventCollection();
            lyncEvents.ItemsSource = _events;
            activeConversations.ItemsSource = _activeConversationParticipant;

            try
            {
                this.MyDomain.Text = "respond to IMs from " + _controller.WhoAmI.Substring(_controller.WhoAmI.IndexOf("@") + 1) + ")";
            }
            catch
            {
                this.MyDomain.Text = "respond to IMs from my domain)";
            }

        }

        /// <summary>
        /// Cancelling the close and minimising hands control to OnStateChanged, which may hide the
        /// window to the tray. Only the Exit handlers set _OkToClose first, so only they let the
        /// window close.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_OkToClose)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Keeps the button arrow in step with the width when the user resizes by hand: wider than
        /// 335 means the log pane is open, so the arrow points back.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, RoutedEventArgs e)
        {
            if (this.Width > 335)
            {
                BtnLog.Content = "Log <";
            }
            else
            {
                BtnLog.Content = "Log >";
            }
        }

        /// <summary>
        /// On minimise with tray mode checked, the window is hidden, which through
        /// OnIsVisibleChanged makes the tray icon visible. Any other state is recorded so
        /// m_notifyIcon_Click can restore it.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs args)
        {
            if (WindowState == System.Windows.WindowState.Minimized)
            {
                // Reads the live checkbox rather than Settings, so an unsaved toggle takes effect
                // at once.
                if (chkMinimiseToTray.IsChecked == true)
                {
                    Hide();

                    if (_notifyIcon != null)
                    {
                        if (!_SuppressBalloonTip)
                        {
                            _notifyIcon.ShowBalloonTip(2000);
                            _SuppressBalloonTip = true;
                        }
                    }
                }
            }
            else
                _storedWindowState = WindowState;
        }

        /// <summary>
        /// Fires on both Hide and Show, so the tray icon is visible exactly while the window is
        /// hidden.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            CheckTrayIcon();
        }

        /// <summary>
        /// Show makes the window visible again, which hides the tray icon. Setting the stored state
        /// then un-minimises it to Normal or Maximized as it was before.
        /// </summary>
        void m_notifyIcon_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = _storedWindowState;
        }

        void CheckTrayIcon()
        {
            ShowTrayIcon(!this.IsVisible);
        }

        void ShowTrayIcon(bool show)
        {
            if (_notifyIcon != null)
                _notifyIcon.Visible = show;
        }

        #region "Menu events"

        /// <summary>
        /// Each checkbox handler writes the new value to Settings and saves at once, so the choice
        /// survives a restart. All but this one also update the GlobalVar flag.
        /// </summary>
        private void Minimise_Clicked(object sender, RoutedEventArgs e)
        {
            if (chkMinimiseToTray.IsChecked == true)
            {
                Settings.Default.MinimiseToTray = true;
            }
            else
            {
                Settings.Default.MinimiseToTray = false;
            }
            Settings.Default.Save();
        }

        private void BlockFederation_Clicked(object sender, RoutedEventArgs e)
        {
            if (chkBlockFederation.IsChecked == true)
            {
                Settings.Default.BlockFederation = true;
                GlobalVar.BlockFederation = true;
            }
            else
            {
                Settings.Default.BlockFederation = false;
                GlobalVar.BlockFederation = false;
            }
            Settings.Default.Save();
        }

        private void RemoteControl_Clicked(object sender, RoutedEventArgs e)
        {
            if (chkEnableRemoteControl.IsChecked == true)
            {
                Settings.Default.EnableRemoteControl = true;
                GlobalVar.EnableRemoteControl = true;
            }
            else
            {
                Settings.Default.EnableRemoteControl = false;
                GlobalVar.EnableRemoteControl = false;
            }
            Settings.Default.Save();
        }

        private void EnableEliza_Clicked(object sender, RoutedEventArgs e)
        {
            if (chkEnableEliza.IsChecked == true)
            {
                Settings.Default.EnableELIZA = true;
                GlobalVar.EnableELIZA = true;
            }
            else
            {
                Settings.Default.EnableELIZA = false;
                GlobalVar.EnableELIZA = false;
            }
            Settings.Default.Save();
        }

        private void ElizaIsTyping_Clicked(object sender, RoutedEventArgs e)
        {
            if (chkElizaIsTyping.IsChecked == true)
            {
                Settings.Default.ElizaIsTyping = true;
                GlobalVar.ElizaIsTyping = true;
            }
            else
            {
                Settings.Default.ElizaIsTyping = false;
                GlobalVar.ElizaIsTyping = false;
            }
            Settings.Default.Save();
        }

        /// <summary>
        /// Opens a Windows Forms font dialog pre-filled from the saved font and colour, then stores
        /// the user's choice back as strings in Settings.
        /// </summary>
        private void mnuFileFont_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FontDialog myFontDialog = new System.Windows.Forms.FontDialog();

            myFontDialog.ShowColor = true;
            myFontDialog.ShowApply = false;
            myFontDialog.ShowEffects = true;
            myFontDialog.ShowHelp = false;
            myFontDialog.MaxSize = 72;
            myFontDialog.MinSize = 8;

            TypeConverter converter = TypeDescriptor.GetConverter(typeof(System.Drawing.Font));

            try
            {
                System.Drawing.FontConverter fc = new System.Drawing.FontConverter();
                // Settings hold the font as a FontConverter string and the colour as a colour
                // name. If either fails to parse, the catch leaves the dialog defaults in place.
                myFontDialog.Font = fc.ConvertFromString(Properties.Settings.Default.ElizaFont) as System.Drawing.Font;
                myFontDialog.Color = System.Drawing.Color.FromName(Properties.Settings.Default.ElizaFontColour);
            }
            catch
            {
                //Ignore...
            }

            if (myFontDialog.ShowDialog() != System.Windows.Forms.DialogResult.Cancel)
            {
                try
                {
                    Properties.Settings.Default.ElizaFont = converter.ConvertToString(myFontDialog.Font);

                    // it will pad the value with "Color [" & "]" so we use this trick to remove only what we need and not some other letter/value by mistake
                    string colour = myFontDialog.Color.ToString();
                    // For a named colour, ToString gives "Color [Red]". Removing "Color [" and
                    // then "]" leaves "Red", which is the form Color.FromName reads back above.
                    colour = colour.Replace("Color [", "");
                    colour = colour.Replace("]", "");

                    Properties.Settings.Default.ElizaFontColour = colour;
                    Properties.Settings.Default.Save();
                }
                catch
                {
                    //Ignore..
                }
            }

        }

        /// <summary>
        /// DeInit and Init sit in separate try blocks, so a failed teardown still lets a fresh Init
        /// run. The domain label is then rebuilt from the new WhoAmI.
        /// </summary>
        private void mnuFileReconnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _controller.DeInit();
            }
            catch
            {
                //Nothing required..
            }

            try
            {
                _controller.Init();
            }
            catch
            {
                //Nothing required..
            }

            try
            {
                this.MyDomain.Text = "respond to IMs from " + _controller.WhoAmI.Substring(_controller.WhoAmI.IndexOf("@") + 1) + ")";
            }
            catch
            {
                this.MyDomain.Text = "respond to IMs from my domain)";
            }

        }

        /// <summary>
        /// Setting _OkToClose before Close lets MainWindow_Closing pass. Cleanup disposes the tray
        /// icon so it does not linger after exit.
        /// </summary>
        private void contextmnuExit_Click(object sender, EventArgs e)
        {
            _OkToClose = true;
            Cleanup();
            Close();
        }

        private void mnuFileExit_Click(object sender, RoutedEventArgs e)
        {
            _OkToClose = true;
            Cleanup();
            Close();
        }

        private void mnuHelpAbout_Click(object sender, RoutedEventArgs e)
        {
            HelpAbout aboutWindow = new HelpAbout();
            aboutWindow.Owner = this;
            aboutWindow.ShowDialog();
        }

        private void mnuHelpReadme_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // The readme is expected next to the executable. Process.Start opens it with the
                // shell's handler for .html, and any failure shows the error dialog.
                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string file = path + "\\readme.html";
                System.Diagnostics.Process.Start(file);

            }
            catch
            {
                CustomDlgBox wc1 = new CustomDlgBox("Sorry - the readme file isn't", "where it's meant to be.", "Error");
                wc1.Owner = Application.Current.MainWindow;
                wc1.ShowDialog();
            }
        }

        private void mnuHelpInfo_Click(object sender, RoutedEventArgs e)
        {
            Instructions i = new Instructions();
            i.ShowDialog();
        }

        /// <summary>
        /// Toggles between a narrow layout (335) and a wide one (880) that shows the log. Any width
        /// above 335 counts as wide, so a hand-resized window is narrowed on the next click.
        /// </summary>
        private void LogBtn_Clicked(object sender, RoutedEventArgs e)
        {
            if (this.Width > 335)
            {
                this.Width = 335;
                BtnLog.Content = "Log >";
            }
            else
            {
                this.Width = 880;
                BtnLog.Content = "Log <";
            }
        }

        #endregion

        /// <summary>
        /// After disposal the field is set to null. The null checks in ShowTrayIcon and
        /// OnStateChanged then skip the icon during the rest of shutdown.
        /// </summary>
        private void Cleanup()
        {
            if (_notifyIcon != null)
                _notifyIcon.Dispose();
            if (_notifyIcon != null)
                _notifyIcon = null;
        }

        #region Lync events

        /// <summary>
        /// lcsNotRunning leaves the status text unchanged. lcsUnknown is shown as "Not Running".
        /// Every other state goes through GetHumanReadableClientState and the text mapping in
        /// UpdateConnectionStatus.
        /// </summary>
        private void _controller_ClientStateChanged(object sender, LyncClientStateChangeEventArgs e)
        {
            switch (e.State)
            {
                case LyncClientState.lcsNotRunning:
                    break;
                case LyncClientState.lcsUnknown:
                    UpdateConnectionStatus("Not Running");
                    break;
                default:
                    UpdateConnectionStatus(LyncController.GetHumanReadableClientState(e.State));
                    break;
            }
        }

        /// <summary>
        /// Initialised and uninitialised controller states leave the display alone. Any other
        /// controller state is reported as "Not Running", which also starts the client retry timer.
        /// </summary>
        private void _controller_ControllerStateChanged(object sender, LyncControllerStateChangeEventArgs e)
        {
            switch (e.State)
            {
                case LyncControllerState.lcnsInitialised:
                    break;
                case LyncControllerState.lcnsUninitialised:
                    break;
                default:
                    UpdateConnectionStatus("Not Running");
                    break;
            }
        }

        /// <summary>
        /// The participant name comes from sender.ToString(). Invoke runs the change synchronously
        /// on the UI thread because the bound collection must not change from the controller's
        /// thread. Add does not check for duplicates.
        /// </summary>
        private void _controller_ConversationParticipantAdded(object sender, EventArgs e)
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(
                  delegate()
                  {
                      try
                      {
                          _activeConversationParticipant.Add(sender.ToString());
                      }
                      catch
                      {
                          //Nothing required..
                      }
                  }
                  )
          );

        }

        /// <summary>
        /// Remove drops only the first entry equal to the name. An absent name simply returns false
        /// without an exception.
        /// </summary>
        private void _controller_ConversationParticipantRemoved(object sender, EventArgs e)
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(
                  delegate()
                  {
                      try
                      {
                          _activeConversationParticipant.Remove(sender.ToString());
                      }
                      catch
                      {
                          //Nothing required..
                      }
                  }
                  )
          );
        }

        private void _controller_ConversationParticipantClear(object sender, EventArgs e)
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(
                  delegate()
                  {
                      try
                      {
                          _activeConversationParticipant.Clear();
                      }
                      catch
                      {
                          //Nothing required..
                      }
                  }
                  )
          );
        }

        /// <summary>
        /// Forwards the controller's log entry to LogEvent, which adds it to the visible log on the
        /// UI thread.
        /// </summary>
        private void _controller_LogThis(object sender, LoggerEventArgs e)
        {
            // Add an event to the log
            LogEvent(e.eventName, e.eventState);

        }

        private void LyncIsNotRunning()
        {
            CustomDlgBox wc = new CustomDlgBox("Lync 2013 is not running.", "Sign in & click File/Reconnect (F5)", "Error");
            wc.Owner = Application.Current.MainWindow;
            wc.ShowDialog();
        }

        /// <summary>
        /// The timer is stopped first so it fires only once per Start. The status is then
        /// refreshed, and Probe is called; each step is guarded on its own so one failure does not
        /// skip the other.
        /// </summary>
        private void _DispatcherTimer_ReTestStatus_Tick(object sender, EventArgs e)
        {
            //Stop the dispatch timer
            _DispatcherTimer_ReTestStatus.Stop();

            try
            {
                UpdateConnectionStatus(LyncController.GetHumanReadableClientState(_controller.ClientState));
            }
            catch
            {
                //Nothing required..
            }

            try
            {
                _controller.Probe();
            }
            catch
            {
                //Nothing required..
            }
        }

        /// <summary>
        /// Reading WhoAmI is the liveness test. Stop sits after the read, so while the read throws
        /// the timer keeps firing every 5 seconds and each tick retries DeInit and Init.
        /// </summary>
        private void _DispatcherTimer_ReTestClient_Tick(object sender, EventArgs e)
        {
            try
            {
                string whoAmI = _controller.WhoAmI;

                //Stop the dispatch timer
                _DispatcherTimer_ReTestClient.Stop();
            }
            catch
            {
                try
                {
                    _controller.DeInit();
                    _controller.Init();
                }
                catch
                {
                    //Nothing required..
                }
            }
        }

        /// <summary>
        /// On the UI thread, it maps raw state names to display text, colours the status and its
        /// heading, and starts a retry timer where needed. Off the UI thread, it re-queues itself
        /// through BeginInvoke with the raw string. The switch at the end then runs in both cases.
        /// </summary>
        private void UpdateConnectionStatus(string s)
        {
            if (connectionStatus.Dispatcher.CheckAccess())
            {
                // Substring tests map raw names such as "lcsSignedIn" to "Signed In". "SigningOut"
                // does not contain "SignedOut", so the two are told apart. Both "Invalid" and
                // "NotRunning" become "Not Running".
                if (s.Contains("SignedIn"))
                    s = "Signed In";
                if (s.Contains("SigningOut"))
                    s = "Signing Out";
                if (s.Contains("SignedOut"))
                    s = "Signed Out";
                if (s.Contains("Invalid"))
                    s = "Not Running";
                if (s.Contains("NotRunning"))
                    s = "Not Running";

                switch (s)
                {
                    case "Signing In":
                        connectionStatus.Foreground = Brushes.Orange;
                        connectionStatus.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Normal");
                        connectionStatusHeading.Foreground = Brushes.Black;
                        connectionStatusHeading.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Normal");
                        break;
                    case "Signed In":
                        connectionStatus.Foreground = Brushes.Green;
                        connectionStatus.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Normal");
                        connectionStatusHeading.Foreground = Brushes.Black;
                        connectionStatusHeading.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Normal");
                        break;
                    case "Signing Out":
                        // Signing out is shown in bold orange and triggers a status re-check 3
                        // seconds later.
                        _DispatcherTimer_ReTestStatus.Start();
                        connectionStatus.Foreground = Brushes.Orange;
                        connectionStatus.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Bold");
                        connectionStatusHeading.Foreground = Brushes.Orange;
                        connectionStatusHeading.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Bold");
                        break;
                    case "Signed Out":
                    case "Unknown":
                        // Signed-out and unknown states turn red and start the 5-second retry that
                        // re-initialises the controller until WhoAmI answers.
                        _DispatcherTimer_ReTestClient.Start();
                        connectionStatus.Foreground = Brushes.Red;
                        connectionStatus.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Bold");
                        connectionStatusHeading.Foreground = Brushes.Red;
                        connectionStatusHeading.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Bold");
                        break;
                    case "Not Running":
                        _DispatcherTimer_ReTestClient.Start();
                        connectionStatus.Foreground = Brushes.Red;
                        connectionStatus.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Bold");
                        connectionStatusHeading.Foreground = Brushes.Red;
                        connectionStatusHeading.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Bold");
                        break;
                    default:
                        connectionStatus.Foreground = Brushes.Black;
                        connectionStatus.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Normal");
                        connectionStatusHeading.Foreground = Brushes.Black;
                        connectionStatusHeading.FontWeight = (FontWeight)new FontWeightConverter().ConvertFromString("Normal");
                        // Unmapped states are shown in brackets in plain black, for example "Busy"
                        // becomes "[Busy]", which marks them as raw names.
                        s = "[" + s + "]";
                        break;
                }
                connectionStatus.Text = s;
            }
            else
            {
                try
                {
                    //Asynchronous 
                    connectionStatus.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new UpdateConnectionStatusDelegate(UpdateConnectionStatus), s);

                }
                catch
                {
                    //Nothing required..
                }

            }

            // Matches the already-mapped text, so only "Signed In" refreshes the domain label from
            // the current WhoAmI, using the same "@" split as in MainWindow_Loaded.
            switch (s)
            {
                case "Signed In":
                case "Signed out":
                    //Update the Elyza window to display the current signed in user details
                    try
                    {
                        this.MyDomain.Text = "respond to IMs from " + _controller.WhoAmI.Substring(_controller.WhoAmI.IndexOf("@") + 1) + ")";
                    }
                    catch
                    {
                        this.MyDomain.Text = "respond to IMs from my domain)";
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the exception message and stack trace. The Kill in finally ends the process even
        /// if the message box itself throws, so the app never continues after such an error.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try
            {
                System.Windows.Forms.MessageBox.Show("Whoops! Please contact Morgan with the following information:\n\n" + e.Exception.Message + e.Exception.StackTrace,
                    "Application Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            finally
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// ExceptionObject is typed object and is cast to Exception to read its message and stack.
        /// Like the thread handler, it kills the process in finally.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = (Exception)e.ExceptionObject;
                System.Windows.Forms.MessageBox.Show("Whoops! Please contact Morgan with the following information:\n\n" + ex.Message + ex.StackTrace,
                    "Fatal Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
            finally
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        #endregion

        #region Event Logging
        /// <summary>
        /// Builds an entry stamped with the local time and adds it on the UI thread so the bound
        /// log view can update. The inner catch drops entries that arrive before _events is
        /// created; the outer one covers a failing Invoke.
        /// </summary>
        private void LogEvent(string eventName, string eventState)
        {
            try
            {
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Input,
                    new Action(
                      delegate()
                      {
                          ElyzaEvent evt = new ElyzaEvent
                          {
                              Name = eventName,
                              Occurred = DateTime.Now,
                              State = eventState
                          };
                          try
                          {
                              _events.Add(evt);
                          }
                          catch
                          {
                              //Nothing required..
                          }
                      }
                      )
              );
            }
            catch
            {
                //Nothing required..
            }
        }
        #endregion




    }
}
