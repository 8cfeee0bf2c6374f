/*
 * Runs startup for a single-instance firmware-flashing application. App_Startup loads
 * configuration with the command-line files and fills the static descriptive properties. It then
 * uses a named mutex to decide whether this process becomes the running instance, which creates
 * the pipe server, or hands its arguments to an existing one through PipeClient and shuts down.
 * Static properties hold process-wide state that other code reads and writes: the port, the device
 * session, the chosen flash file and its encoder. Setting the current file loads its header and
 * updates the status bar. Two assembly-resolve handlers probe the application folder and then its
 * "old" subfolder for dependencies that fail to load normally.
 */
using System;
using System.Windows;

using MeldaVan.Eng.TelnoNex;

using System.Reflection;
using System.Globalization;
using System.Threading;
using System.Security.Principal;

using System.Security.AccessControl;
using System.IO;
using System.Security.Permissions;
using System.Net;

namespace MeldaVan.ValneLio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Name of the system-wide mutex; a process that finds it already present does not become
        /// the running instance.
        /// </summary>
        protected const string mutexName = "ValneLioMutex";

        /// <summary>
        /// Process-wide state, reached through the static properties below rather than through any
        /// window.
        /// </summary>
        protected static CommPort                   _Port           = null;
        protected static FlashEncoder               _CurrentEncoder = null;
        protected static Session                    _CurrentDevice  = null;
        protected static string                     _CurrentFileName= null;
        protected static bool                       _ProcessComplete= false;

        /// <summary>
        /// Fixed en-US culture and Float number style, independent of the machine's regional
        /// settings; exposed through Culture and NumberStyle.
        /// </summary>
        protected static CultureInfo                _Culture        = CultureInfo.CreateSpecificCulture("en-US");
        protected static NumberStyles               _NumberStyle    = NumberStyles.Float;

        /// <summary>
        /// Kept in a static field so the mutex handle, and with it the named mutex, stays alive
        /// while this instance runs.
        /// </summary>
        protected static Mutex                      _ApplicationMutex = null;

        public static string Name { get; protected set; }
        public static string DataFolder { get; protected set; }
        public static string LogFileName { get; protected set; }
        public static string LogFileFullName { get; protected set; }
        public static string BuildDate { get; protected set; }
        public static string Author { get; protected set; }
        public static string EMail { get; protected set; }
        public static string Copyright { get; protected set; }
        public static string Title { get; protected set; }
        public static string Revision { get; protected set; }
        public static string Version { get; protected set; }


        public static WizardPage CurrentPage { get; set; }
        /// <summary>
        /// Set true only in the process that creates the mutex.
        /// </summary>
        public static bool Running { get; set; }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Cleared first so every early exit below, whether a duplicate instance or an
                // error, leaves the process marked as not running.
                Running = false;
                AppConfig.Init("FlashWizard");
                AppConfig.AddFiles(e.Args);

                Name = "Examplesoft Flash Wizard";
                Author = "Jane Doe";
                EMail = "jane.doe@examplesoft.example";
                BuildDate = "10/15/2019";
                Copyright = "(c)2014-19 by Examplesoft Inc.";
                // Per-user data folder: local application data, then a vendor subfolder, then
                // Name; the log file is placed inside it.
                DataFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Examplesoft"), Name);
                LogFileName = string.Format("{0}.log", Name);
                LogFileFullName = Path.Combine(DataFolder, LogFileName);
                Revision = string.Format("{0}", Assembly.GetExecutingAssembly().GetName().Version.Revision);
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                Version = string.Format("Version {0}.{1} Rev. {2}", ver.Major, ver.Minor, ver.Revision);
                Title = string.Format("{0} {1}", Name, Version);

                bool mutexCreated = false;
                try
                {
                    // Opening succeeds only if another process already created the mutex, so this
                    // one shuts down; the return also skips the logging and the resolve-handler
                    // registration below.
                    _ApplicationMutex = Mutex.OpenExisting(mutexName);
                    Shutdown();
                    return;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // No mutex exists yet, so this process becomes the running instance.
                    Console.WriteLine("Mutex does not exist.");

                    // Create the mutex with access rules for the current user
                    string user = Environment.UserDomainName + "\\" + Environment.UserName;
                    var mutexSecurity = new MutexSecurity();

                    // Denying Modify and Synchronize to the current user means a later process of
                    // that user calling OpenExisting, which requests those rights, is refused with
                    // UnauthorizedAccessException and takes the pipe-client branch.
                    var rule1 = new MutexAccessRule(user, MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Deny);
                    mutexSecurity.AddAccessRule(rule1);

                    var rule2 = new MutexAccessRule(user, MutexRights.ReadPermissions | MutexRights.ChangePermissions, AccessControlType.Allow);
                    mutexSecurity.AddAccessRule(rule2);

                    // initiallyOwned is true, so this thread owns the mutex from creation;
                    // mutexCreated is filled in but not checked.
                    _ApplicationMutex = new Mutex(true, mutexName, out mutexCreated, mutexSecurity);

                    // Only the instance that created the mutex starts the pipe server.
                    Running = true;
                    PipeServer.CreatePipe();

                    Console.WriteLine(Assembly.GetExecutingAssembly().GetManifestResourceNames());
                    Console.WriteLine(typeof(App).Assembly);
                   
                }
                catch (UnauthorizedAccessException)
                {
                    // The mutex exists but access is refused, so another instance is running; the
                    // command-line arguments go to PipeClient before this process shuts down.
                    PipeClient.CreatePipe(e.Args);
                    Shutdown();
                    return;
                }

                AppConfig.LogEntry(new string('=', 40));
                AppConfig.LogEntry("Application: " + Assembly.GetExecutingAssembly().FullName);
                AppConfig.LogEntry("Started by: " + Environment.UserName);
                AppConfig.LogEntry("Machine: " + Environment.MachineName);
                // IPv4 addresses have 4 bytes and pass the length test, while 16-byte IPv6
                // addresses are skipped, so only IPv4 addresses are logged.
                foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (ip.GetAddressBytes().Length < 6)
                    {
                        AppConfig.LogEntry("IP: " + ip);
                    }
                };
                AppConfig.LogEntry("OS Version: " + Environment.OSVersion);
                AppConfig.LogEntry(new string('=', 40));


            }
            catch (Exception ex)
            {
                // A startup failure is logged and shown, but execution continues and the resolve
                // handlers below are still registered.
                AppConfig.LogEntry(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            try
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                // Handlers run in registration order and the first non-null assembly is used, so
                // the application folder is probed before the "old" subfolder.
                currentDomain.AssemblyResolve += new ResolveEventHandler(LoadFromAppFolder);
                currentDomain.AssemblyResolve += new ResolveEventHandler(LoadFromNIFolder);
            }
            catch( Exception load)
            {
                AppConfig.LogEntry(load);
            }
        }


        public static CultureInfo Culture
        {
            get { return _Culture; }
            set { _Culture = value; }
        }

        public static NumberStyles NumberStyle
        {
            get { return _NumberStyle; }
            set { _NumberStyle = value; }
        }

        //======================================================
        // CurrentFileName
        // Sets the fully qualified flash file name.
        // The setter creates a FlashEncoder object
        public static string CurrentFileName
        {
            get { return _CurrentFileName; }
            set
            {
                // The name is stored before the header is loaded. After a failed load,
                // CurrentFileName holds the new name while FlashFile still holds the previous
                // encoder.
                _CurrentFileName = value;
                try
                {
                    _CurrentEncoder = FlashEncoder.LoadFlashFileHeader(_CurrentFileName);
                    SetStatusText(_CurrentFileName);
                }
                catch (Exception e)
                {
                    AppConfig.LogEntry(e);
                    // Rethrown after logging so the caller learns that the file could not be read.
                    throw;
                }
            }
        }

        /// <summary>
        /// Gives direct access to the encoder; setting it does not change CurrentFileName.
        /// </summary>
        public static FlashEncoder FlashFile
        {
            get { return _CurrentEncoder; }
            set { _CurrentEncoder = value; }
        }

        public static Session CurrentDevice
        {
            get { return _CurrentDevice; }

            set
            {
                try
                {
                    // The previous session is discarded before it is replaced. A failing Discard
                    // is only logged, so the new value is always stored.
                    if (_CurrentDevice != null)
                    {
                        _CurrentDevice.Discard();
                    }
                }
                catch (Exception e)
                {
                    AppConfig.LogEntry(e);
                }

                _CurrentDevice = value;
            }
        }

        public static CommPort Port
        {
            get { return _Port; }
            set { _Port = value; }
        }

        public static string Build
        {
            get
            {
                // Returns the entry assembly's build number, for example "0" for version 3.2.0.57.
                Version ver = Assembly.GetEntryAssembly().GetName().Version;
                return ver.Build.ToString();
            }
        }

        public static bool ProcessComplete
        {
            get { return _ProcessComplete; }
            set { _ProcessComplete = value; }
        }

        public static void SetStatusText(string text)
        {
            try
            {
                // Does nothing when the main window is not yet created or is not a MainWindow. All
                // exceptions are swallowed, so a status update never interrupts the caller.
                MainWindow wnd = Application.Current.MainWindow as MainWindow;
                if (wnd != null)
                {
                    if (text == null)
                        text = string.Empty;
                    wnd.SetStatusBarText(text);
                }
            }
            catch
            {
            }
        }

        private static Assembly LoadFromAppFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                string assemblyFullName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), new AssemblyName(args.Name).Name + ".dll");
                if (!File.Exists(assemblyFullName))
                {
                    AppConfig.LogEntry(string.Format("Could not resolve assembly: {0}", assemblyFullName));
                    return null;
                }

                AppConfig.LogEntry(string.Format("Resolving assembly: {0}", assemblyFullName));
                return Assembly.LoadFrom(assemblyFullName);
            }
            catch (Exception e)
            {
                AppConfig.LogEntry(e);
            }

            return null;
        }

        private static Assembly LoadFromNIFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Same probe as LoadFromAppFolder but in the "old" subfolder of the application
                // folder; errors are logged and yield null.
                string assemblyFullName = Path.Combine(Path.Combine(appPath, @"old"), new AssemblyName(args.Name).Name + ".dll");
                if (!File.Exists(assemblyFullName))
                {
                    AppConfig.LogEntry(string.Format("Could not resolve assembly: {0}", assemblyFullName));
                    return null;
                }

                AppConfig.LogEntry(string.Format("Resolving assembly: {0}", assemblyFullName));

                return Assembly.LoadFrom(assemblyFullName);
            }
            catch (Exception e)
            {
                AppConfig.LogEntry(e);
            }

            return null;
        }

        private void ApplicationUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Setting Handled keeps the application running after any exception that reaches the
            // dispatcher; the user sees only the message text.
            System.Windows.MessageBox.Show(e.Exception.Message, "Internal Windows Exception Caught", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }
}
