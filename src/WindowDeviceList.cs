/*
 * Runs a single-instance tray application that listens for UDP packets from network scanners,
 * keeps a list of the devices it has seen, and lets the user pick the active one. The constructor
 * reads module.ini for the names used to build the mutex name and the per-user config path. It
 * then loads the device profiles, applies a language dictionary, builds the tray icon and menu,
 * and starts the listener. Packets are decompressed on a socket thread and passed to the UI thread
 * through Dispatcher.Invoke. There UpdateDeviceFromNetwork merges them into DeviceProfileManager,
 * saves the ini file and re-arms the offline timer, which in turn rechecks status on the UI
 * thread. Closing the window stops the listener, waits up to five seconds for the receive callback
 * to signal, releases the mutex and disposes the tray icon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Reflection;
using System.Resources;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolvoNo
{
    public partial class WindowDeviceList : Window
    {
        #region Constants

        /// <summary>
        /// Read from the executable's directory; it must contain "module=" and "Company=" lines, or
        /// the constructor exits with code 1.
        /// </summary>
        public const string BELMEZA_CONFIG_FILE_NAME = "module.ini";
        /// <summary>
        /// Only read for its file version, which is appended to the version label; if it is
        /// missing, the label shows the assembly version alone.
        /// </summary>
        public const string BELMEZA_SCANAPI_FILE_NAME = "Scanapi.dll";
        /// <summary>
        /// Per-user settings file, stored under APPDATA\Company\Module. If no profile loads from
        /// there, a read-only copy under ALLUSERSPROFILE is tried.
        /// </summary>
        public const string SANE_CONFIG_FILE_NAME = "BelmezaNetworkScanner.ini";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER by SetAutoStart, which adds or removes a value named
        /// after the executable.
        /// </summary>
        public const string AUTOSTART_REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// UDP port bound on every IPv4 interface; it is shared with other sockets because
        /// ReuseAddress is set before binding.
        /// </summary>
        private const int NetDeviceListenPort = 2913;
        /// <summary>
        /// Size of the one receive buffer that is reused for every packet; longer datagrams do not
        /// fit in it.
        /// </summary>
        private const int NetworkPacketBufferSize = 2048;

        #endregion

        #region Fields

        /// <summary>
        /// Created with no due time, so it never fires until UpdateDeviceStatus first calls Change.
        /// After that it is one-shot, because its period is always Timeout.Infinite.
        /// </summary>
        private System.Threading.Timer m_OfflineTimeoutTimer;

        /// <summary>
        /// The three tray icons, chosen by ActiveNetworkDeviceChanged: offline when the device is
        /// not online, green when it is online and in use, online otherwise.
        /// </summary>
        private Icon TWAIN_offline_icon;
        private Icon TWAIN_online_icon;
        private Icon TWAIN_inuse_icon;
        private NotifyIcon TWAIN_NotifyIcon;

        /// <summary>
        /// Column 0 is a culture name, used only to show the native language name in the menu.
        /// Column 1 is the code stored as the Language setting and used as the suffix of
        /// Language.&lt;code&gt;.xaml. Keep it in step with GetLanguageFromCultureInfo.
        /// </summary>
        private string[,] UI_Languages = new string[,] {
            { "zh-Hans", "chi_sim" },  // Chinese Simplified
            { "zh-Hant", "chi_tra" },  // Chinese Traditional
            { "nl", "nld" },  // Dutch
            { "en", "eng" },  // English
            { "fr", "fra" },  // French
            { "de", "deu" },  // German
            { "it", "ita" },  // Italian
            { "ja", "jpn" },  // Japanese
            { "ko", "kor" },  // Korean
            { "pl", "pol" },  // Polish
            { "pt", "por" },  // Portuguese
            { "ru", "rus" },  // Russian
            { "es", "spa" },  // Spanish
            { "vi", "vie" },  // Vietnamese
            { "tr", "tur" },  // Turkish
            { "hi", "hin" },  // Hindi
            { "id", "ind" },  // Indonesian
            { "th", "tha" },  // Thai
            { "ar", "ar" },  // Arabic
            { "cs", "cze" },  // Czech
        };

        #endregion

        #region Variables

        /// <summary>
        /// Bound as DeviceListBox.ItemsSource; the index of an entry here is assumed to match the
        /// list box selection index in DeviceListBox.SelectedIndex.
        /// </summary>
        private List<DeviceInfo> m_DeviceInfoList = null;
        /// <summary>
        /// Starts as the directory path, becomes the full file path once the file name is appended,
        /// and is switched to the all-users path when the profile loads from there.
        /// </summary>
        private string m_IniFullPathName;
        private string m_ExeFullPath;
        private DeviceProfileManager m_DeviceProfiles;
        /// <summary>
        /// Manual-reset event set by NetworkPacketReceived when receiving stops (error or empty
        /// read). StopNetworkListener waits on it so the window does not close while a callback is
        /// still running.
        /// </summary>
        private EventWaitHandle m_Event;
        private System.Net.Sockets.Socket NetworkDeviceListener = null;
        /// <summary>
        /// Native handle from NativeHelper.AcquireMutex; zero means it is not held. OnClosed
        /// releases it and sets it back to zero.
        /// </summary>
        private IntPtr ProcessMutex = IntPtr.Zero;
        /// <summary>
        /// Converts device pixels from the taskbar query into WPF units; stays 1.0 when
        /// GetLogicPixels fails.
        /// </summary>
        private double PixelRatioX = 1.0;
        private double PixelRatioY = 1.0;

        /// <summary>
        /// The delegates are built once in the constructor and reused for every receive, timer tick
        /// and menu item, instead of being created on each call.
        /// </summary>
        private AsyncCallback ReceiveCallback;
        private FNPlainFunction UpdateFromTimerDelegate;
        private FNDataReceived UpdateFromNetworkDelegate;

        private EventHandler SelectActiveDevice;
        private EventHandler SelectDisplayLanguage;

        public delegate void FNPlainFunction();
        public delegate void FNDataReceived(object data, uint checksum);

        #endregion

        #region Constructors
        /// <summary>
        /// Exits the process early on three paths: the ini file lacks a company or module name
        /// (code 1), the /q switch is given (code 0), or another instance already holds the mutex
        /// (code 0).
        /// </summary>
        public WindowDeviceList()
        {
            TWAIN_offline_icon = new Icon(typeof(WindowDeviceList), "twain_offline_16.ico");
            TWAIN_online_icon = new Icon(typeof(WindowDeviceList), "twain_online_16.ico");
            TWAIN_inuse_icon = new Icon(typeof(WindowDeviceList), "twain_green_16.ico");

            InitializeComponent();

            //---------------------------------------------------------
            bool bQuitting = false;
            // Index 0 is the executable, so scanning starts at 1; the match is exact and
            // case-sensitive, so only "/q" triggers quit mode.
            string[] CommandLineArgs = Environment.GetCommandLineArgs();
            for (int iArgs = 1; iArgs < CommandLineArgs.Length; iArgs++)
            {
                if (CommandLineArgs[iArgs] == "/q")
                    bQuitting = true;
            }

            //---------------------------------------------------------
            m_ExeFullPath = NativeHelper.GetExeFileName();
            string selfpath = Path.GetDirectoryName(m_ExeFullPath);
            string iniPath = Path.Combine(selfpath, BELMEZA_CONFIG_FILE_NAME);

            string CompanyName = null, ModuleName = null;
            // Lines are matched by exact, case-sensitive prefix; Substring(7) and Substring(8) are
            // the lengths of "module=" and "Company=". If a key appears twice, the last line wins.
            if (File.Exists(iniPath))
            {
                foreach (string cfgline in File.ReadAllLines(iniPath))
                {
                    if (cfgline.StartsWith("module="))
                        ModuleName = cfgline.Substring(7);
                    else if (cfgline.StartsWith("Company="))
                        CompanyName = cfgline.Substring(8);
                }
            }

            if (CompanyName == null || ModuleName == null)
            {
                Environment.Exit(1);
            }

            // For example, Company=Acme and module=Scan give "Acme Scan Network Scanner Finder".
            // The /q path and the single-instance check both use this name.
            string MutexName = CompanyName + " " + ModuleName + " Network Scanner Finder";

            //---------------------------------------------------------
            if (bQuitting)
            {
                // Quit mode finds whichever process owns the mutex, kills it and waits up to 2000
                // ms. Any failure is swallowed, and this process exits with 0 either way.
                int ProcessId = NativeHelper.GetMutexProcess(MutexName);
                if (ProcessId != 0)
                {
                    try
                    {
                        Process process = Process.GetProcessById(ProcessId);
                        process.Kill();
                        process.WaitForExit(2000);
                        process.Close();
                    }
                    catch
                    {
                    }
                }
                Environment.Exit(0);
            }

            //---------------------------------------------------------
            if ((ProcessMutex = NativeHelper.AcquireMutex(MutexName)) == IntPtr.Zero)
            {
                Environment.Exit(0);
            }

            //---------------------------------------------------------
            m_IniFullPathName = Environment.GetEnvironmentVariable("APPDATA") + "\\" + CompanyName
                + "\\" + ModuleName;
            // Failure to create the directory is ignored; a later save to a missing directory is
            // left to SaveAsIniFile.
            try
            {
                Directory.CreateDirectory(m_IniFullPathName);
            }
            catch
            {
            }
            m_IniFullPathName += "\\" + SANE_CONFIG_FILE_NAME;

            ReceiveCallback = new AsyncCallback(NetworkPacketReceived);
            UpdateFromTimerDelegate = new FNPlainFunction(UpdateDeviceStatus);
            UpdateFromNetworkDelegate = new FNDataReceived(UpdateDeviceFromNetwork);
            SelectActiveDevice = new EventHandler(NotifyIconContextMenu_SelectDevice);
            SelectDisplayLanguage = new EventHandler(NotifyIconContextMenu_SelectLanguage);

            // Lookup order: the per-user file first, then the all-users file (marked ReadOnly, and
            // its path is kept for saves), then an empty profile. Every path enables autostart
            // when no AutoStart setting exists. SetAutoStart is safe to call here because
            // m_DeviceProfiles is already assigned.
            m_DeviceProfiles = DeviceProfileManager.GetFromIniFile(m_IniFullPathName);
            if (m_DeviceProfiles == null) {
                string altPath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + "\\" + CompanyName
                    + "\\" + ModuleName + "\\" + SANE_CONFIG_FILE_NAME;
                m_DeviceProfiles = DeviceProfileManager.GetFromIniFile(altPath);
                if (m_DeviceProfiles == null) {
                    m_DeviceProfiles = new DeviceProfileManager();
                    SetAutoStart(true);
                } else {
                    m_IniFullPathName = altPath;
                    m_DeviceProfiles.ReadOnly = true;
                    if (m_DeviceProfiles.GetSettings(DeviceProfileManager.SettingKey_AutoStart) == null) {
                        SetAutoStart(true);
                    }
                }
            } else {
                if (m_DeviceProfiles.GetSettings(DeviceProfileManager.SettingKey_AutoStart) == null) {
                    SetAutoStart(true);
                }
            }

            // The language comes from the stored setting, then from the UI culture, then defaults
            // to "eng". For example, fr-FR with no setting gives "fr" → "fra" → Language.fra.xaml.
            ResourceDictionary languageResource = new ResourceDictionary();
            string displaylang = (string)m_DeviceProfiles.GetSettings(DeviceProfileManager.SettingKey_Language);
            if (displaylang == null) {
                if ((displaylang = GetLanguageFromCultureInfo(CultureInfo.CurrentUICulture)) == null)
                    displaylang = "eng";
            }
            languageResource.Source = new Uri(
                "..\\Resources\\Language." + displaylang + ".xaml", 
                UriKind.Relative);
            // Must run before the FindResource calls below, or keys such as "language" and
            // "offline" would not be found.
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(languageResource);

            //---------------------------------------------------------
            System.Windows.Forms.ToolStripMenuItem uitoplevelmenuitem, mynewitem;
            // The language submenu is built once and kept in ctxmenu.Tag.
            // NotifyIconContextMenuOpening clears the menu each time it opens and adds this same
            // submenu back.
            TWAIN_NotifyIcon = new NotifyIcon();
            uitoplevelmenuitem = new System.Windows.Forms.ToolStripMenuItem();
            uitoplevelmenuitem.Text = (string)FindResource("language");
            mynewitem = new System.Windows.Forms.ToolStripMenuItem();
            // The "system default" item has no Tag. NotifyIconContextMenu_SelectLanguage treats a
            // null Tag as "remove the Language setting".
            mynewitem.Text = (string)FindResource("system_default");
            mynewitem.Click += SelectDisplayLanguage;
            uitoplevelmenuitem.DropDownItems.Add(mynewitem);
            int languagects = UI_Languages.GetLength(0);
            if (languagects > 0) {
                uitoplevelmenuitem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
                for (int i = 0; i < languagects; i++) {
                    mynewitem = new System.Windows.Forms.ToolStripMenuItem();
                    // Each entry's text is the culture's native name, and its Tag holds the code
                    // from column 1 that is saved as the setting.
                    mynewitem.Text = CultureInfo.GetCultureInfo(UI_Languages[i, 0]).NativeName;
                    mynewitem.Tag = UI_Languages[i, 1];
                    mynewitem.Click += SelectDisplayLanguage;
                    uitoplevelmenuitem.DropDownItems.Add(mynewitem);
                }
            }
            mynewitem = null;

            ContextMenuStrip ctxmenu = new ContextMenuStrip();
            ctxmenu.Tag = uitoplevelmenuitem;
            ctxmenu.Opening += new CancelEventHandler(NotifyIconContextMenuOpening);
            TWAIN_NotifyIcon.ContextMenuStrip = ctxmenu;
            TWAIN_NotifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(NotifyIconMouseClick);

            TWAIN_NotifyIcon.Icon = TWAIN_offline_icon;
            TWAIN_NotifyIcon.Visible = true;

            // The tray icon and label start in the offline state; ActiveNetworkDeviceChanged
            // updates them once a device reports in.
            ActiveNetworkDevice.Foreground = DeviceInfo.Brush_OfflineFontColor;
            string activeDevID = m_DeviceProfiles.ActiveDevice;
            if (activeDevID == null) {
                TWAIN_NotifyIcon.Text = "No device found or selected";
                ActiveNetworkDevice.Content = "No device";
            } else {
                DeviceInfo activeDev = m_DeviceProfiles.ToDeviceInfoFromID(activeDevID);
                TWAIN_NotifyIcon.Text = activeDev.Device_Name
                    + " " + (string)FindResource("offline");
                ActiveNetworkDevice.Content = activeDev.Device_Name;
            }

            string VerInfoStr = "v" + Assembly.GetExecutingAssembly().GetName().Version;
            string fullScanDllPath = Path.Combine(selfpath, BELMEZA_SCANAPI_FILE_NAME);
            try {
                System.Diagnostics.FileVersionInfo verinfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullScanDllPath);
                VerInfoStr += string.Format("-{0}.{1}.{2}.{3}", verinfo.FileMajorPart, verinfo.FileMinorPart,
                    verinfo.FileBuildPart, verinfo.FilePrivatePart);
            } catch (Exception) {
            }
            FinderVerInfo.Content = VerInfoStr;

            // ToDeviceInfo may return null; an empty list is used instead so the list box and menu
            // code can rely on a non-null list.
            m_DeviceInfoList = m_DeviceProfiles.ToDeviceInfo();
            if (m_DeviceInfoList == null)
                m_DeviceInfoList = new List<DeviceInfo>();

            // Write debug log
            string logfile = (string)m_DeviceProfiles.GetSettings(DeviceProfileManager.SettingKey_LogFile);
            // A non-empty LogFile setting appends a diagnostic dump at each start; see
            // WriteInitialLogFile.
            if (!string.IsNullOrEmpty(logfile))
                WriteInitialLogFile(logfile);

            // show device list
            DeviceListBox.ItemsSource = m_DeviceInfoList;

            // load AutoStart config if there is
            AutoStart.IsChecked = (((string)m_DeviceProfiles.GetSettings(DeviceProfileManager.SettingKey_AutoStart, "1")) != "0");

            // The callback runs on a thread-pool thread, so UpdateDeviceFromTimer only posts the
            // real work to the dispatcher.
            m_OfflineTimeoutTimer = new System.Threading.Timer(UpdateDeviceFromTimer);

            // Subscribed only after the initial label and tray setup, so changes from this point
            // on repaint the icon and save when marked dirty.
            m_DeviceProfiles.ActiveDeviceChanged += new DeviceProfileManager.ActiveDeviceChangedEventHandler(ActiveNetworkDeviceChanged);

            int logicalax, logicalay;
            // For example, 144 logical pixels per inch gives a ratio of 96/144 ≈ 0.667, which
            // scales the taskbar rectangle into WPF units.
            if (NativeHelper.GetLogicPixels(out logicalax, out logicalay)) {
                PixelRatioX = 96.0 / logicalax;
                PixelRatioY = 96.0 / logicalay;
            }

            // Created before the listener starts, because the receive callback may set it as soon
            // as receiving begins.
            m_Event = new EventWaitHandle(false, EventResetMode.ManualReset);
            StartNetworkListener();
        }
        #endregion

        #region API
        /// <summary>
        /// The window acts as a popup: it hides as soon as it loses focus and is shown again from
        /// the tray click.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);

            Hide();
        }
        /// <summary>
        /// The listener is stopped first, and that waits for the callback; then the mutex is
        /// released and the tray icon removed, so the icon does not linger in the tray.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            StopNetworkListener();

            if (ProcessMutex != IntPtr.Zero)
            {
                NativeHelper.ReleaseMutex(ProcessMutex);
                ProcessMutex = IntPtr.Zero;
            }

            TWAIN_NotifyIcon.Dispose();
            TWAIN_NotifyIcon = null;
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Can be called with only an ID, in which case devinfo is looked up. Online versus offline
        /// is decided by comparing FontColor with the online brush, and a non-null Device_InUse
        /// picks the in-use icon. The profile is saved only when the event marks it dirty.
        /// </summary>
        private void ActiveNetworkDeviceChanged(string actdev, DeviceInfo devinfo, bool dirty)
        {
            if (devinfo == null)
                devinfo = m_DeviceProfiles.ToDeviceInfoFromID(actdev);

            ActiveNetworkDevice.Content = devinfo.Device_Name;
            ActiveNetworkDevice.Foreground = devinfo.FontColor;
            ActiveNetworkDevice.ToolTip = devinfo.Device_Description;
            if (devinfo.FontColor == DeviceInfo.Brush_OnlineFontColor)
            {
                if (devinfo.Device_InUse == null)
                {
                    TWAIN_NotifyIcon.Icon = TWAIN_online_icon;
                    TWAIN_NotifyIcon.Text = devinfo.Device_Name;
                }
                else
                {
                    TWAIN_NotifyIcon.Icon = TWAIN_inuse_icon;
                    TWAIN_NotifyIcon.Text = devinfo.Device_Name + " " + (string)FindResource("in_use");
                }
            }
            else
            {
                TWAIN_NotifyIcon.Icon = TWAIN_offline_icon;
                TWAIN_NotifyIcon.Text = devinfo.Device_Name + " " + (string)FindResource("offline");
            }

            if (dirty)
                m_DeviceProfiles.SaveAsIniFile(m_IniFullPathName);
        }
        private void ExitButtonClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Only the left button shows the window; right-clicks are left to the context menu.
        /// </summary>
        private void NotifyIconMouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            AppBarEdge TaskBarEdge = AppBarEdge.Unknown;
            Rect TaskBarRect = new Rect();
            if (NativeHelper.GetTaskBarPos(ref TaskBarEdge, ref TaskBarRect))
            {
                TaskBarRect.Scale(PixelRatioX, PixelRatioY);
                // Places the window in the corner next to the tray. For a bottom taskbar with
                // Right=1920 and Top=1040 and a 300×400 window, this gives Left=1620 and Top=640.
                // An Unknown edge, or a failed query, keeps the last position.
                switch (TaskBarEdge)
                {
                case AppBarEdge.Bottom:
                    this.Left = TaskBarRect.Right - this.Width;
                    this.Top = TaskBarRect.Top - this.Height;
                    break;
                case AppBarEdge.Left:
                    this.Left = TaskBarRect.Right;
                    this.Top = TaskBarRect.Bottom - this.Height;
                    break;
                case AppBarEdge.Right:
                    this.Left = TaskBarRect.Left - this.Width;
                    this.Top = TaskBarRect.Bottom - this.Height;
                    break;
                case AppBarEdge.Top:
                    this.Left = TaskBarRect.Right - this.Width;
                    this.Top = TaskBarRect.Bottom;
                    break;
                }
            }

            Show();
            Activate();
        }
        /// <summary>
        /// Rebuilds the whole menu on every open so the device list, check marks and auto-start
        /// state are current. The order is: the active-device label, a separator, the device
        /// submenu, the language submenu, auto-start, then exit.
        /// </summary>
        private void NotifyIconContextMenuOpening(object sender, CancelEventArgs e)
        {
            ContextMenuStrip ctxmenu = (ContextMenuStrip)sender;
            System.Windows.Forms.ToolStripMenuItem languageMenu = (System.Windows.Forms.ToolStripMenuItem)ctxmenu.Tag;

            ctxmenu.Items.Clear();
            ToolStripLabel li = new ToolStripLabel();
            string activeDevID = m_DeviceProfiles.ActiveDevice;
            li.Text = (activeDevID == null) ? "No device" 
                : m_DeviceProfiles.ToDeviceInfoFromID(activeDevID).Device_Name;
            ctxmenu.Items.Add(li);
            ctxmenu.Items.Add(new ToolStripSeparator());

            System.Windows.Forms.ToolStripMenuItem selectDeviceMenu = new System.Windows.Forms.ToolStripMenuItem();
            selectDeviceMenu.Text = (string)FindResource("select_device");
            // With no devices, the submenu is shown but disabled, so the menu layout stays the
            // same.
            if (m_DeviceInfoList == null || m_DeviceInfoList.Count == 0)
            {
                selectDeviceMenu.Enabled = false;
            }
            else
            {
                System.Windows.Forms.ToolStripMenuItem mi;

                foreach (DeviceInfo devinfo in m_DeviceInfoList)
                {
                    mi = new System.Windows.Forms.ToolStripMenuItem();
                    mi.Text = devinfo.Device_Name;
                    mi.Tag = devinfo.Device_ID;
                    // The item is checked when Device_IsActive is non-null; the Tag carries the ID
                    // used by NotifyIconContextMenu_SelectDevice.
                    mi.Checked = (devinfo.Device_IsActive != null);
                    mi.ToolTipText = devinfo.Device_Description;
                    mi.Click += SelectActiveDevice;
                    selectDeviceMenu.DropDownItems.Add(mi);
                }
            }
            ctxmenu.Items.Add(selectDeviceMenu);

            string displaylang = (string)m_DeviceProfiles.GetSettings(DeviceProfileManager.SettingKey_Language);
            
            // Both values are cast to string, so a null setting checks the untagged "system
            // default" item. The separator is skipped by the type test.
            foreach (ToolStripItem item in languageMenu.DropDownItems) {
                if (item is System.Windows.Forms.ToolStripMenuItem) {
                    ((System.Windows.Forms.ToolStripMenuItem)item).Checked = ((string)item.Tag == displaylang);
                }
            }
            ctxmenu.Items.Add(languageMenu);

            selectDeviceMenu = new System.Windows.Forms.ToolStripMenuItem();
            selectDeviceMenu.Text = (string)FindResource("start_at_system_start");
            // Reads the window checkbox, so the menu and the window always show the same
            // auto-start state.
            selectDeviceMenu.Checked = AutoStart.IsChecked.Value;
            selectDeviceMenu.Click += NotifyIconContextMenu_ToggleAutoStart;
            ctxmenu.Items.Add(selectDeviceMenu);

            selectDeviceMenu = new System.Windows.Forms.ToolStripMenuItem();
            selectDeviceMenu.Text = (string)FindResource("exit");
            selectDeviceMenu.Click += NotifyIconContextMenu_Exit;
            ctxmenu.Items.Add(selectDeviceMenu);

            e.Cancel = false;
        }
        /// <summary>
        /// Setting ActiveDevice is expected to raise ActiveDeviceChanged, which repaints the tray.
        /// The file is saved only when the selection actually changes.
        /// </summary>
        private void NotifyIconContextMenu_SelectDevice(object sender, EventArgs e)
        {
            System.Windows.Forms.ToolStripMenuItem item = (System.Windows.Forms.ToolStripMenuItem)sender;

            string activeDevID = (string)item.Tag;
            if (m_DeviceProfiles.ActiveDevice != activeDevID)
            {
                m_DeviceProfiles.ActiveDevice = activeDevID;
                m_DeviceProfiles.SaveAsIniFile(m_IniFullPathName);
            }
        }
        /// <summary>
        /// Does nothing when the chosen code equals the current setting. The reload also runs only
        /// if Set or RemoveSettings reports a change. It then saves the file, merges the new
        /// dictionary, refreshes the device descriptions and the two fixed menu texts, and rewrites
        /// the tray tooltip for the active device.
        /// </summary>
        private void NotifyIconContextMenu_SelectLanguage(object sender, EventArgs e)
        {
            System.Windows.Forms.ToolStripMenuItem item = (System.Windows.Forms.ToolStripMenuItem)sender;

            string displaylang = (string)m_DeviceProfiles.GetSettings(DeviceProfileManager.SettingKey_Language);
            if (displaylang != (string)item.Tag) {
                bool bWriteFile = ((string)item.Tag == null)
                    ? m_DeviceProfiles.RemoveSettings(DeviceProfileManager.SettingKey_Language)
                    : m_DeviceProfiles.SetSettings(DeviceProfileManager.SettingKey_Language, (string)item.Tag);
                if (bWriteFile) {
                    m_DeviceProfiles.SaveAsIniFile(m_IniFullPathName);

                    ResourceDictionary languageResource = new ResourceDictionary();
                    displaylang = (string)item.Tag;
                    if ((string)item.Tag == null) {
                        if ((displaylang = GetLanguageFromCultureInfo(CultureInfo.CurrentUICulture)) == null)
                            displaylang = "eng";
                    }
                    languageResource.Source = new Uri(
                        "..\\Resources\\Language." + displaylang + ".xaml", 
                        UriKind.Relative);
                    // The old dictionary is not removed; the newly added one is later in
                    // MergedDictionaries, so its keys take precedence in lookups.
                    System.Windows.Application.Current.Resources.MergedDictionaries.Add(languageResource);

                    foreach (DeviceInfo devinfo in m_DeviceInfoList)
                        devinfo.UpdateDescription();

                    System.Windows.Forms.ToolStripMenuItem languageTopMenu = (System.Windows.Forms.ToolStripMenuItem)TWAIN_NotifyIcon.ContextMenuStrip.Tag;
                    languageTopMenu.Text = (string)FindResource("language");
                    languageTopMenu.DropDownItems[0].Text = (string)FindResource("system_default");

                    // The tooltip is rewritten only for offline or in-use devices, because only
                    // those carry a translated suffix; an online idle device shows its bare name.
                    if (m_DeviceProfiles.ActiveDevice != null) {
                        DeviceInfo activeDev = m_DeviceProfiles.ToDeviceInfoFromID(m_DeviceProfiles.ActiveDevice);
                        if (activeDev.FontColor == DeviceInfo.Brush_OfflineFontColor) {
                            TWAIN_NotifyIcon.Text = activeDev.Device_Name + " " + (string)FindResource("offline");
                        } else if (activeDev.Device_InUse != null) {
                            TWAIN_NotifyIcon.Text = activeDev.Device_Name + " " + (string)FindResource("in_use");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Flips the window checkbox rather than the registry directly, so the window and the menu
        /// keep a single source of state.
        /// </summary>
        private void NotifyIconContextMenu_ToggleAutoStart(object sender, EventArgs e)
        {
            AutoStart.IsChecked = !AutoStart.IsChecked.Value;
        }
        private void NotifyIconContextMenu_Exit(object sender, EventArgs e)
        {
            Close();
        }
        /// <summary>
        /// A selection index of -1 (nothing selected) is ignored; otherwise the matching list entry
        /// becomes active and is saved.
        /// </summary>
        private void DeviceListDoubleClick(object sender, EventArgs args)
        {
            int selIndex = DeviceListBox.SelectedIndex;
            if (selIndex >= 0)
            {
                m_DeviceProfiles.ActiveDevice = m_DeviceInfoList[selIndex].Device_ID;
                m_DeviceProfiles.SaveAsIniFile(m_IniFullPathName);
            }
        }
        /// <summary>
        /// Both handlers write the registry value and the AutoStart setting, then save the ini file
        /// through SetAutoStart.
        /// </summary>
        private void AutoStartChecked(object sender, RoutedEventArgs e)
        {
            SetAutoStart(true);
        }
        private void AutoStartUnchecked(object sender, RoutedEventArgs e)
        {
            SetAutoStart(false);
        }
        #endregion

        #region private implementation
        /// <summary>
        /// Appends four sections, each with a timestamp header: the current ini file, ipconfig /all
        /// output, the environment from "cmd /C set", and a recursive listing of %windir%\twain_32.
        /// Any exception stops the dump where it is. The writer is closed afterwards either way.
        /// </summary>
        private void WriteInitialLogFile(string logfile)
        {
            StreamWriter logwriter = null;
            try
            {
                // Opened in append mode with FileShare.None, so a second writer fails and the dump
                // is skipped.
                logwriter = new StreamWriter(new FileStream(logfile, FileMode.Append, FileAccess.Write, FileShare.None));
                if (File.Exists(m_IniFullPathName))
                {
                    logwriter.WriteLine("[{0:yyyy/MM/dd-HH:mm:ss} Network Twain Finder] Dumping \"{1}\":", DateTime.Now, m_IniFullPathName);
                    // The ini file is read as UTF-16; this assumes SaveAsIniFile writes it in that
                    // encoding.
                    foreach (string iniline in File.ReadAllLines(m_IniFullPathName, Encoding.Unicode))
                        logwriter.WriteLine(iniline);
                }

                Process toolProcess = new Process();
                toolProcess.StartInfo.FileName = "ipconfig.exe";
                toolProcess.StartInfo.Arguments = "/all";
                toolProcess.StartInfo.CreateNoWindow = true;
                toolProcess.StartInfo.UseShellExecute = false;
                toolProcess.StartInfo.RedirectStandardOutput = true;
                toolProcess.Start();
                // The output is read to the end before WaitForExit, so the child process cannot
                // block on a full output pipe; the wait is then capped at 10 seconds.
                string toolOutput = toolProcess.StandardOutput.ReadToEnd();
                toolProcess.WaitForExit(10000);
                logwriter.WriteLine("[{0:yyyy/MM/dd-HH:mm:ss} Network Twain Finder] Executing \"ipconfig.exe /all\"", DateTime.Now);
                logwriter.WriteLine(toolOutput);

                toolProcess = new Process();
                toolProcess.StartInfo.FileName = "cmd.exe";
                toolProcess.StartInfo.Arguments = "/C set";
                toolProcess.StartInfo.CreateNoWindow = true;
                toolProcess.StartInfo.UseShellExecute = false;
                toolProcess.StartInfo.RedirectStandardOutput = true;
                toolProcess.Start();
                toolOutput = toolProcess.StandardOutput.ReadToEnd();
                toolProcess.WaitForExit(10000);
                logwriter.WriteLine("[{0:yyyy/MM/dd-HH:mm:ss} Network Twain Finder] Executing \"set\"", DateTime.Now);
                logwriter.WriteLine(toolOutput);

                // If windir is not set, this becomes the relative path "twain_32". A missing
                // directory gives an empty section rather than an error.
                string twainDir = Path.Combine(Environment.GetEnvironmentVariable("windir") ?? string.Empty, "twain_32");
                StringBuilder twainListing = new StringBuilder();
                if (Directory.Exists(twainDir))
                {
                    foreach (string entry in Directory.GetFileSystemEntries(twainDir, "*", SearchOption.AllDirectories))
                        twainListing.AppendLine(entry);
                }
                logwriter.WriteLine("[{0:yyyy/MM/dd-HH:mm:ss} Network Twain Finder] Executing \"dir /B /S %windir%\\twain_32\"", DateTime.Now);
                logwriter.WriteLine(twainListing.ToString());
            }
            catch
            {
            }

            if (logwriter != null)
                logwriter.Close();
        }
        /// <summary>
        /// Binds one UDP socket and starts the first asynchronous receive. The socket, buffer and
        /// endpoint travel as an object[3] state, and NetworkPacketReceived unpacks them by index.
        /// If binding fails, the socket is closed and no listener runs.
        /// </summary>
        private void StartNetworkListener()
        {
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, NetDeviceListenPort);
            System.Net.Sockets.Socket listener;

            listener = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            byte[] recvbuf = new byte[NetworkPacketBufferSize];
            EndPoint recvEP = new IPEndPoint(IPAddress.Any, 0);
            object[] arg = new object[3] { listener, recvbuf, recvEP };

            try
            {
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Bind(localEP);
                listener.BeginReceiveFrom(recvbuf, 0, recvbuf.Length, SocketFlags.None, ref recvEP, ReceiveCallback, arg);
            }
            catch (Exception)
            {
                // On failure NetworkDeviceListener stays null. m_Event is then never set, so
                // StopNetworkListener waits the full five seconds.
                listener.Close();
                return;
            }

            NetworkDeviceListener = listener;
        }
        /// <summary>
        /// Closing the socket makes the pending receive complete with an error, and the callback
        /// then sets m_Event. The wait is capped at 5000 ms so closing never hangs.
        /// </summary>
        private void StopNetworkListener()
        {
            if (NetworkDeviceListener != null)
            {
                NetworkDeviceListener.Close();
                NetworkDeviceListener = null;
            }

            m_Event.WaitOne(5000);
            m_Event.Close();
        }
        /// <summary>
        /// Runs on a socket thread. The socket is read in a try block: an error or an empty read
        /// sets m_Event and stops the loop. Otherwise the packet is parsed if it carries the
        /// four-byte signature, and the receive is re-armed with the same state array.
        /// </summary>
        private void NetworkPacketReceived(IAsyncResult iar)
        {
            object[] arg = (object[])iar.AsyncState;
            System.Net.Sockets.Socket listener = (System.Net.Sockets.Socket)arg[0];
            byte[] recvbuf = (byte[])arg[1];
            EndPoint recvEP = (EndPoint)arg[2];
            int recvsize;
            try
            {
                recvsize = listener.EndReceiveFrom(iar, ref recvEP);
            }
            catch (Exception)
            {
                m_Event.Set();
                return;
            }
            if (recvsize <= 0)
            {
                m_Event.Set();
                return;
            }

            //------------------------------------------------------------------------
            if (recvsize > 10 && recvbuf[0] == 0x33 && recvbuf[1] == 0x0e
                    && recvbuf[2] == 0x3b && recvbuf[3] == 0x01)
            {
                // Packet layout: a four-byte signature, then two more header bytes. The compressed
                // body runs from offset 6 for recvsize−10 bytes, and the last 4 bytes are the
                // checksum. Packets of 10 bytes or fewer, and parse failures, are dropped
                // silently.
                try
                {
                    // For recvsize=100, bytes 6..95 are inflated as UTF-8 lines, and bytes 96..99
                    // form the checksum.
                    StreamReader content = new StreamReader(new DeflateStream(new MemoryStream(recvbuf, 6, recvsize - 10), CompressionMode.Decompress), Encoding.UTF8);
                    string line;
                    List<string> devinfo = new List<string>();
                    while ((line = content.ReadLine()) != null)
                    {
                        devinfo.Add(line);
                    }
                    content.Close();

                    if (devinfo.Count > 0)
                    {
                        // The checksum is read big-endian: bytes 0x00 0x00 0x01 0x02 give 258.
                        // Invoke blocks this thread until the UI thread has processed the device.
                        Dispatcher.Invoke(this.UpdateFromNetworkDelegate, new object[] { devinfo, (((uint)recvbuf[recvsize - 4]) << 24) | (((uint)recvbuf[recvsize - 3]) << 16) | (((uint)recvbuf[recvsize - 2]) << 8) | recvbuf[recvsize - 1] });
                    }
                }
                catch
                {
                }
            }

            //------------------------------------------------------------------------
            listener.BeginReceiveFrom(recvbuf, 0, recvbuf.Length, SocketFlags.None, ref recvEP, ReceiveCallback, arg);
        }

        /// <summary>
        /// AddDeviceInfo returns null when the packet adds or changes nothing to persist. In that
        /// case only the status refresh runs.
        /// </summary>
        private void UpdateDeviceFromNetwork(object device, uint checksum)
        {
            List<string> devInfo = (List<string>)device;
            string deviceID = m_DeviceProfiles.AddDeviceInfo(devInfo, checksum, true);

            if (deviceID != null)
            {
                List<DeviceInfo> new_list = m_DeviceProfiles.ToDeviceInfo();
                // The list is rebound only when the count changes; changes in place are left to
                // the DeviceInfo objects themselves.
                if (new_list.Count != m_DeviceInfoList.Count)
                {
                    DeviceListBox.ItemsSource = m_DeviceInfoList = new_list;

                    DeviceListBox.Items.Refresh();
                }

                // The first device seen becomes the active one when none is set.
                if (m_DeviceProfiles.ActiveDevice == null)
                    m_DeviceProfiles.SetActiveDevice(deviceID);

                m_DeviceProfiles.SaveAsIniFile(m_IniFullPathName);
            }

            UpdateDeviceStatus();
        }
        /// <summary>
        /// Called from the timer's pool thread; BeginInvoke queues UpdateDeviceStatus without
        /// blocking that thread.
        /// </summary>
        private void UpdateDeviceFromTimer(object state)
        {
            Dispatcher.BeginInvoke(UpdateFromTimerDelegate);
        }
        /// <summary>
        /// Re-arms the one-shot timer for Const_KeepAliveTimeOut when UpdateDeviceStatus returns
        /// true, and disables it otherwise. Every network update also passes through here.
        /// </summary>
        private void UpdateDeviceStatus()
        {
            m_OfflineTimeoutTimer.Change(
                m_DeviceProfiles.UpdateDeviceStatus() ? DeviceProfileManager.Const_KeepAliveTimeOut : Timeout.Infinite,
                Timeout.Infinite);
        }
        /// <summary>
        /// Returns false without changes before the profile exists or when the Run key cannot be
        /// opened for writing. The value is the quoted executable path, and removing a missing
        /// value does not throw. Each change is also saved as the AutoStart setting.
        /// </summary>
        private bool SetAutoStart(bool bAutoStart)
        {
            if (m_DeviceProfiles == null)
                return false;

            RegistryKey key = Registry.CurrentUser.OpenSubKey(AUTOSTART_REGISTRY_KEY, true);
            if (key == null)
                return false;

            // For example, C:\Apps\Finder.exe gives a value named "Finder" with data
            // "\"C:\Apps\Finder.exe\"".
            string name = Path.GetFileNameWithoutExtension(m_ExeFullPath);
            if (bAutoStart)
                key.SetValue(name, "\"" + m_ExeFullPath + "\"");
            else
                key.DeleteValue(name, false);

            key.Close();

            m_DeviceProfiles.SetSettings(DeviceProfileManager.SettingKey_AutoStart, bAutoStart ? "1" : "0");
            m_DeviceProfiles.SaveAsIniFile(m_IniFullPathName);

            return true;
        }
        /// <summary>
        /// Maps the UI culture's two-letter code to the suffix used by the resource files. An
        /// unlisted language returns null, and the callers then fall back to "eng".
        /// </summary>
        private string GetLanguageFromCultureInfo(CultureInfo ci)
        {
            switch (ci.TwoLetterISOLanguageName)
            {
                case "zh" :
                    // A parent culture with LCID 4 gives chi_sim; every other Chinese culture
                    // falls to chi_tra.
                    return (ci.Parent.LCID == 4) ? "chi_sim" : "chi_tra";
                case "nl" :
                    return "nld";
                case "en" :
                    return "eng";
                case "fr" :
                    return "fra";
                case "de" :
                    return "deu";
                case "it" :
                    return "ita";
                case "ja" :
                    return "jpn";
                case "ko" :
                    return "kor";
                case "pl" :
                    return "pol";
                case "pt" :
                    return "por";
                case "ru" :
                    return "rus";
                case "es" :
                    return "spa";
                case "vi" :
                    return "vie";
                case "tr" :
                    return "tur";
                case "hi" :
                    return "hin";
                case "id" :
                    return "ind";
                case "th" :
                    return "tha";
                case "ar" :
                    return "ar";
                case "cs" :
                    return "cze";
            }
            return null;
        }

        #endregion
    }


}
