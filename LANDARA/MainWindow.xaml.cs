/*
 * Hosts two WebView2 panes and bridges their web messages to a native server library. The main
 * page is loaded from the local static folder, and the second view receives any page the main page
 * opens as a new window. HandleReq routes each message from the main page by substring: some are
 * answered here, file selection runs on an STA thread, link-local address changes launch an
 * elevated helper, and the rest go to the native Handle call. Replies and native callbacks all
 * reach the page through SendMsg, which marshals onto the UI thread. The window itself refuses to
 * run elevated, so elevation is requested only for each helper launch.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Net.Sockets;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LANDARA
{
	public partial class MainWindow : Window
	{
        /// <summary>
        /// Set between NavigationStarting and NavigationCompleted; the refresh, stop and go-to
        /// commands read it to decide whether they are enabled.
        /// </summary>
        private bool _isNavigating;
        /// <summary>
        /// Keeps the delegate given to native code reachable, so the garbage collector does not
        /// reclaim it while server.dll still holds its function pointer; deviceFoundCBInit records
        /// whether a handle is allocated and must be freed.
        /// </summary>
        private GCHandle deviceFoundCB;
        private bool deviceFoundCBInit;
        /// <summary>
        /// Maps an interface name, with quotes stripped, to the first 169.254.55.x address found on
        /// it; FindLLaddress clears and rebuilds it.
        /// </summary>
        private IDictionary<string, string> _linkLocalAddresses = new Dictionary<string, string>();

        public MainWindow()
        {

            // Only a non-elevated process builds the UI and browser; an elevated one skips
            // InitializeComponent and waits for Loaded, where Window_Loaded shows a notice and
            // shuts the application down.
            if (!IsAdministrator())
            {
                InitializeComponent();
                _linkLocalAddresses.Clear();
                InitializeBrowser();
                // The configure toolbar stays collapsed until ShowConfigure opens it.
                control.Height = 0;
                control.Visibility = Visibility.Collapsed;
            }
            else
            {
                Loaded += Window_Loaded;
            }
        }

		private void NewCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			// Create a new main window
			Window window = new MainWindow();

			// Display the new window.
			window.Show();
		}

		/// <summary>
		/// Event handler for closing the current window.
		/// </summary>
		private void CloseCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			this.Close();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{

		}

		private void Window_Closed(object sender, EventArgs e)
		{
		}



        /// <summary>
        /// Signature of the callback that native code invokes; the string arrives as a UTF-8 C
        /// string and is converted before SendMsg receives it.
        /// </summary>
        public delegate void GoCallBack([In][MarshalAs(UnmanagedType.LPUTF8Str)]string strParam);

        /// <summary>
        /// Binding for BackCmd.
        /// </summary>
        private void BackCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = webView != null && webView.CanGoBack;
		}

		private void BackCmdExecuted(object target, ExecutedRoutedEventArgs e)
		{
			this.webView.GoBack();
		}

		/// <summary>
		/// Binding for ForwardCmd.
		/// </summary>
		private void ForwardCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = webView != null && webView.CanGoForward;
		}

		private void ForwardCmdExecuted(object target, ExecutedRoutedEventArgs e)
		{
			this.webView.GoForward();
		}

		/// <summary>
		/// Binding for RefreshCmd.
		/// </summary>
		private void RefreshCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Refresh is offered only when idle and stop only while navigating, so once the core
			// exists exactly one of the two is enabled.
			e.CanExecute = webView != null && webView.CoreWebView2 != null && !_isNavigating;
		}

		private void RefreshCmdExecuted(object target, ExecutedRoutedEventArgs e)
		{
			this.webView.Reload();
		}

		/// <summary>
		/// Binding for BrowseStopCmd.
		/// </summary>
		private void BrowseStopCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = webView != null && webView.CoreWebView2 != null && _isNavigating;
		}

		private void BrowseStopCmdExecuted(object target, ExecutedRoutedEventArgs e)
		{
			this.webView.Stop();
		}

		private void CoreWebView2RequiringCmdsCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = webView != null && webView.CoreWebView2 != null;
		}

		/// <summary>
		/// Binding for GotoPageCmd.
		/// </summary>
		private void GoToPageCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = webView != null && !_isNavigating;
		}

		private async void GoToPageCmdExecuted(object target, ExecutedRoutedEventArgs e)
		{
			// No-op on subsequent calls.
			await this.webView.EnsureCoreWebView2Async();
			// The parameter is cast directly, so the command must be raised with a string URI.
			this.webView.CoreWebView2.Navigate((string)e.Parameter);
		}

		private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
		{
			// Disable the forward/back button while waiting for navigation to complete.
			_isNavigating = true;
			// WPF re-evaluates CanExecute only when asked, so the flag change is pushed to the
			// bound buttons here.
			RequeryCommands();
		}

		private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			// Update the forward/back buttons state.
			// Update Forward button state.
			// Update Refresh, BrowseStop buttons states.
			_isNavigating = false;
			RequeryCommands();
		}

		/// <summary>
		/// Causes RequerySuggested for all command bindings to be raised to evaluate whether the command can be executed.
		/// </summary>
		private void RequeryCommands()
		{
			CommandManager.InvalidateRequerySuggested();
		}

		#region Input Event Handlers

		private void KeyDown_Web(object sender, KeyEventArgs e)
		{
			// Only Ctrl+C, Ctrl+V, Ctrl+A and Ctrl+X with Control as the sole modifier pass
			// through; every other key, including Ctrl+Shift+C or plain typing, is marked handled
			// and so suppressed.
			if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control ||
				e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control ||
				e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control ||
				e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control)
			{
				e.Handled = false;
				return;
			}
			e.Handled = true;
		}

		private void KeyUp_Web(object sender, KeyEventArgs e)
		{
			// Same filter as KeyDown_Web, so key-up events are let through for exactly the same
			// keys.
			if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control ||
				e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control ||
				e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control ||
				e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control)
			{
				e.Handled = false;
				return;
			}
			e.Handled = true;
		}

		#endregion


        private string randomLinkLocal()
        {
            // A new Random on each call; the upper bound of Next is exclusive, so the last octet
            // runs from 2 to 254, and Next returning 57 gives 169.254.55.57.
            Random random = new Random();
            return String.Format("169.254.55.{0}", random.Next(2, 255));
        }

        /// <summary>
        /// Synchronized locks on this instance, so the enable thread, the status thread and other
        /// callers never clear and refill the dictionary at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private int FindLLaddress()
        {
            string up_if;
            int llcount = 0;
            _linkLocalAddresses.Clear();
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        // Quotes are removed because the name is placed inside a quoted netsh
                        // argument.
                        up_if = networkInterface.Name.Replace("\"", string.Empty);
                        Process process = new Process();

                        process.StartInfo.Arguments = " interface ip show address \"" + up_if + "\" ";
                        process.StartInfo.FileName = "C:\\Windows\\System32\\netsh.exe";
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.Start();
                        string output = process.StandardOutput.ReadToEnd();
                        // 169.254.55.57
                        if (output.Contains("169.254.55."))
                        {
                            // Matches every dotted quad in the netsh text, including masks and
                            // gateways, so the prefix test below keeps only the link-local ones.
                            Regex regex = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");

                            MatchCollection mc = regex.Matches(output);
                            if (mc.Count > 0)
                            {
                                for (int i = 0; i < mc.Count; i++)
                                {
                                    string ip = mc[i].Value;
                                    if (ip.Contains("169.254.55."))
                                    {
                                        // TryAdd keeps only the first matching address per
                                        // interface, so llcount counts interfaces, not addresses:
                                        // two 169.254.55.x addresses on one interface still add 1.
                                        if (_linkLocalAddresses.TryAdd(up_if, ip))
                                            llcount++;
                                    }
                                }
                            }
                        }
                        process.Close();
                    }
                }
            }
            catch (Exception)
            {
            }

            // If anything throws, such as netsh failing to start, the scan stops and returns the
            // count found so far, and the dictionary keeps those entries.
            return llcount;
        }

        /// <summary>
        /// Builds a batch file of netsh commands and runs it through an elevated cmd.exe; startUp
        /// true adds a random 169.254.55.x/16 address to each up interface that has none, false
        /// deletes the recorded address from each interface.
        /// </summary>
        private int runNetShCmds_old(bool startUp)
        {
            // GUID file name in the roaming AppData folder; the file is deleted at the end whether
            // or not commands ran.
            string FileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                              @"\" + System.Guid.NewGuid().ToString() + ".bat";
            // Enabling starts at 1 and drops to 0 if the launch throws; disabling starts at 0 and
            // rises to 1 on failure, so 1 means addresses are expected to be present.
            int ret = 1;
            if (!startUp)
            {
                ret = 0;
            }

            bool RunCmd = false;
            // Refreshes the dictionary first, so enabling skips interfaces that already carry an
            // address and disabling knows which address to delete.
            FindLLaddress();
            using (StreamWriter outputFile = new StreamWriter(FileName))
            {
                string up_if;

                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        up_if = networkInterface.Name.Replace("\"", string.Empty);
                        if (startUp)
                        {
                            if (!_linkLocalAddresses.ContainsKey(up_if))
                            {
                                _linkLocalAddresses.Add(up_if,
                                    randomLinkLocal());
                                // Lets the interface keep DHCP while carrying the added static
                                // address.
                                string dhcpenable =
                                    "C:\\Windows\\System32\\netsh.exe interface ipv4 set interface interface=\"" +
                                    up_if +
                                    "\"  dhcpstaticipcoexistence=enabled";
                                string addaddress = "C:\\Windows\\System32\\netsh.exe interface ipv4 add address \"" +
                                                    up_if +
                                                    "\" " + _linkLocalAddresses[up_if] + " 255.255.0.0";
                                outputFile.WriteLine(dhcpenable);
                                outputFile.WriteLine(addaddress);
                                RunCmd = true;
                            }
                        }
                        else
                        {
                            if (_linkLocalAddresses.ContainsKey(up_if))
                            {
                                string deladdress =
                                    "C:\\Windows\\System32\\netsh.exe interface ipv4 del address \"" + up_if +
                                    "\" " +
                                    _linkLocalAddresses[up_if] + " 255.255.0.0";
                                outputFile.WriteLine(deladdress);
                                RunCmd = true;
                            }

                            for (int i = 2; i < 255; i++)
                            {
                            }
                        }
                    }
                }
            }

            // Nothing is launched when no command was written, and ret keeps its starting value.
            if (RunCmd)
            {
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe", "/c " + FileName);
                startInfo.UseShellExecute = true;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = false;
                // RunAs with UseShellExecute requests elevation; if starting throws, such as when
                // elevation is refused, the catch sets the failure value.
                startInfo.Verb = "RunAs";
                try
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    // Waits at most 10 seconds, then the batch file is deleted whether or not cmd
                    // has finished.
                    process.WaitForExit(10000);
                    process.Close();
                }
                catch (Exception)
                {
                    ret = 0;
                    if (!startUp)
                    {
                        ret = 1;
                    }
                }
            }

            File.Delete(FileName);
            return ret;
        }

        /// <summary>
        /// Hands the address change to a helper executable run elevated with the argument "True" or
        /// "False" from bool.ToString, then reports the resulting state by rescanning.
        /// </summary>
        private int runNetShCmds(bool startUp)
        {
            int ret = 1;
            bool NotElevated = false;
            if (!startUp)
            {
                ret = 0;
            }
            Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo("RenlaTor.exe", " " + startUp.ToString());
                startInfo.UseShellExecute = true;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = false;
                startInfo.Verb = "RunAs";
                try
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    process.WaitForExit(10000);
                    process.Close();
                }
                catch (Exception)
                {
                    // If the elevated launch throws, no scan runs: enabling reports 0 and
                    // disabling reports 1, with 1 meaning addresses are present, as in the scan
                    // below.
                    ret = 0;
                    if (!startUp)
                    {
                        ret = 1;
                    }
                    NotElevated = true;
                }
            // After a successful launch the result reflects the real scan, not the requested
            // action: 1 if any interface has a 169.254.55.x address, else 0, so a disable that
            // leaves one address behind reports 1.
            if (!NotElevated)
            {
                // Gives the address change a moment to appear in netsh output before scanning.
                Thread.Sleep(500);
                if (FindLLaddress() > 0)
                {
                    ret = 1;
                }
                else
                    ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// True when UacHelper reports the process as elevated; the constructor and Window_Loaded
        /// both check it.
        /// </summary>
        public static bool IsAdministrator()
        {
            return UacHelper.IsProcessElevated;
        }

        /// <summary>
        /// Runs on the STA thread started by HandleReq, because the file dialog needs a
        /// single-threaded apartment.
        /// </summary>
        private void SelectFile(string msg)
        {
            Server.Log(System.Text.Encoding.UTF8.GetBytes("SelectFile  " + msg));
            OpenFileDialog openFileDialog = new OpenFileDialog();
            if (openFileDialog.ShowDialog() == true)
            { //user selected file
              // if user clicked OK, send selected file to uploader
                Server.StartUpload(System.Text.Encoding.UTF8.GetBytes(
                (openFileDialog.FileName +
                    "|" + msg)));
            }
            else
            {
                //user did not select file or click OK, send selectaborted to core
                SendMsg("{\"ID\":\"select\",\"Uri\": \"/upgradefirmware\",\"Status\":0}");
            }
        }

        /// <summary>
        /// Registers SendMsg as the native callback, so messages raised by server.dll are forwarded
        /// to the page.
        /// </summary>
        private void StartDiscovery()
        {
            Server.Log(System.Text.Encoding.UTF8.GetBytes("Discovery Start"));
            GoCallBack cb = new GoCallBack(SendMsg);
            IntPtr pCallback = Marshal.GetFunctionPointerForDelegate(cb);
            // The previous handle is freed before the new one is allocated, so repeated calls keep
            // one delegate alive; InitModules receives the pointer only after the handle exists.
            if (this.deviceFoundCBInit)
            {
                deviceFoundCB.Free();
            }
            deviceFoundCBInit = false;
            deviceFoundCB = GCHandle.Alloc(cb);
            Server.InitModules(pCallback);
            deviceFoundCBInit = true;
        }

        /// <summary>
        /// Runs on the UI thread for each message from the main page. The checks are substring
        /// tests in a fixed order, and the first match wins. For example, a message containing both
        /// "/upgradefirmware" and "/debug" skips the dialog and falls through to the later routes,
        /// ending at Server.Handle unless another route matches.
        /// </summary>
        private void HandleReq(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            string msg = args.TryGetWebMessageAsString();

            if (msg.Contains(@"/upgradefirmware") || msg.Contains(@"/restore"))
            {
                if (!msg.Contains(@"/debug"))
                {
                    Thread selectThread = new Thread(() =>
                    {
                        SelectFile(msg);
                        return;
                    })
                    { IsBackground = true };
                    // OpenFileDialog needs an STA thread, and a background thread lets the dialog
                    // wait without holding up this handler.
                    selectThread.SetApartmentState(ApartmentState.STA);
                    selectThread.Start();
                    return;
                }
            }

            if (msg.Contains(@"/configGateway"))
            {
                // This handler runs on the UI thread, so the button can be changed without the
                // Dispatcher.
                btnDownload.Visibility = Visibility.Hidden;
                return;
            }

            // Checked before "/linklocalstatus"; the work runs on a background thread because the
            // helper launch and its wait of up to 10 seconds would otherwise block the UI.
            if (msg.Contains("linklocalenable"))
            {
                new Thread(() =>
                {
                    if (msg.Contains("linklocalenable_true"))
                    {
                        int setup = runNetShCmds(true);
                        // Body is the number returned by runNetShCmds, 1 or 0.
                        string message = "{\"ID\":\"LinkLocalState\",\"Uri\": \"/linklocalstatus\",\"Body\":" +
                               setup.ToString() + ", \"Status\":200}";
                        SendMsg(message);
                        return;
                    }

                    if (msg.Contains("linklocalenable_false"))
                    {
                        int reset = runNetShCmds(false);
                        string message = "{\"ID\":\"LinkLocalState\",\"Uri\": \"/linklocalstatus\",\"Body\":" +
                               reset.ToString() + ", \"Status\":200}";
                        SendMsg(message);
                    }
                    return;
                })
                { IsBackground = true }.Start();
                return;
            }

            // The remaining requests run on a background thread, so the native Handle call never
            // runs on the UI thread; SendMsg moves the replies back.
            new Thread(() =>
            {
                if (msg.Contains(@"/configure"))
                {
                    // The configure view may only be touched from the UI thread, so the message is
                    // forwarded through Dispatcher.Invoke.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        configure.CoreWebView2.PostWebMessageAsString(msg);
                        return;
                    }));
                    return;
                }

                if (msg.Contains(@"/version"))
                {
                    SendMsg("{\"ID\":\"cctVersion\",\"Uri\": \"/version\",\"Body\":\"4.1.23\", \"Status\":200}");
                    return;
                }

                if (msg.Contains(@"/linklocalstatus"))
                {
                    // Status is answered by a fresh scan: the number of interfaces that carry a
                    // 169.254.55.x address.
                    int setup = FindLLaddress();
                    string message = "{\"ID\":\"LinkLocalState\",\"Uri\": \"/linklocalstatus\",\"Body\":" +
                           setup.ToString() + ", \"Status\":200}";
                    SendMsg(message);
                    return;
                }

                // The native result is a UTF-8 string owned by server.dll: it is copied into a
                // managed string and only then released with FreeString; a null or empty result
                // sends nothing.
                IntPtr response = Server.Handle(Encoding.UTF8.GetBytes(msg));
                var pMsg = Marshal.PtrToStringUTF8(response);
                Server.FreeString(response);
                if (!string.IsNullOrEmpty(pMsg))
                    SendMsg(pMsg);
                return;
            })
            { IsBackground = true }.Start();
        }

        private void HandleConfigCall(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            string msg = args.TryGetWebMessageAsString();
            // Every message from the configure view is echoed to the main page, including the
            // close request itself.
            new Thread(() =>
            {
                SendMsg(msg);
                return;
            })
            { IsBackground = true }.Start();

            if (msg.Contains(@"/closeconfigcct"))
            {
                configure.Source = new System.Uri("file:///");
                configure.Visibility = Visibility.Hidden;
                webView.Visibility = Visibility.Visible;
                btnDownload.Visibility = Visibility.Visible;
                CloseConfigure();
                // msg is inserted raw as the JSON Body, so the outgoing text is valid JSON only
                // when the incoming message is itself a JSON value; the page receives the refresh
                // from CloseConfigure before this logout.
                SendMsg("{\"ID\":\"logout\",\"Uri\":\"/logout\", \"Body\":" +
                        msg + ", \"Status\":200}");
            }
        }

        /// <summary>
        /// Dispatcher.Invoke posts synchronously on the UI thread, so worker threads and native
        /// callbacks can call this, and each caller waits until the message is posted.
        /// </summary>
        private void SendMsg(string msg)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                webView.CoreWebView2.PostWebMessageAsString(msg);

            }));
        }

        /// <summary>
        /// Button handler with the same steps as the parameterless CloseConfigure.
        /// </summary>
        private void CloseConfigure(object sender, RoutedEventArgs e)
        {
            // Navigating to the bare file root unloads the configure page.
            configure.Source = new System.Uri("file:///");
            configure.Visibility = Visibility.Hidden;
            webView.Visibility = Visibility.Visible;
            btnDownload.Visibility = Visibility.Visible;

            control.Height = 0;
            control.Visibility = Visibility.Collapsed;
            SendMsg("{\"ID\":\"refresh\",\"Uri\": \"/refresh\"}");
        }

        /// <summary>
        /// async void, so it returns at the first await while the constructor carries on; both
        /// WebView2 controls share one environment whose user data folder is under roaming AppData.
        /// </summary>
        private async void InitializeBrowser()
        {
            Server.Log(System.Text.Encoding.UTF8.GetBytes("InitBrowser"));
            var op = new CoreWebView2EnvironmentOptions();

            var env = await CoreWebView2Environment.CreateAsync(null,
                                                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"/Elnenix CCT",
                                                            op);


            await webView.EnsureCoreWebView2Async(env);

            // Handlers are attached only after EnsureCoreWebView2Async completes, since
            // CoreWebView2 is null until then.
            webView.CoreWebView2.WebMessageReceived += HandleReq;
            webView.CoreWebView2.NewWindowRequested += Configure;


            string dir = System.AppDomain.CurrentDomain.BaseDirectory;
            // Loads index.html from the static folder under the executable's base directory.
            webView.Source = new System.Uri("file:///" + dir + "/static/index.html");


           
            // Discovery starts after the main core exists, so native callbacks have a CoreWebView2
            // to post to.
            StartDiscovery();
            await configure.EnsureCoreWebView2Async(env);

        }

        /// <summary>
        /// A request from the main page to open a window is routed into the configure view instead
        /// of a new top-level window.
        /// </summary>
        private void Configure(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            webView.Visibility = Visibility.Hidden;
            configure.Visibility = Visibility.Visible;
            // Removing before adding keeps a single subscription, so each configure message is
            // handled once even after the view has been opened several times.
            configure.CoreWebView2.WebMessageReceived -= HandleConfigCall;
            configure.CoreWebView2.WebMessageReceived += HandleConfigCall;
            // Setting NewWindow makes the opened page load into the existing configure core.
            e.NewWindow = configure.CoreWebView2;
            ShowConfigure();
        }

        private void ShowConfigure()
        {
            control.Height = 40;
            control.Visibility = Visibility.Visible;
        }

        private void CloseConfigure()
        {
            configure.Source = new System.Uri("file:///");
            configure.Visibility = Visibility.Hidden;
            webView.Visibility = Visibility.Visible;
            btnDownload.Visibility = Visibility.Visible;

            control.Height = 0;
            control.Visibility = Visibility.Collapsed;
            SendMsg("{\"ID\":\"refresh\",\"Uri\": \"/refresh\"}");
        }

        private void SaveConfig(object sender, RoutedEventArgs e)
        {
            // Calls a function defined by the configure page; the returned task is not awaited, so
            // the script's result and any error are ignored.
            configure.ExecuteScriptAsync("window.backupCCT();");
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears SizeToContent so the explicit width and height set below take effect.
            ClearValue(Window.SizeToContentProperty);

            if (IsAdministrator() == true)
            {
                string messageBoxText = "This application cannot run with elevated privileges. Please run without elevation";
                string caption = "Elnenix Camera Configuration Tool";
                // When elevated, the window shrinks to zero size so only the message box shows,
                // and the application shuts down once the box is dismissed.
                Application.Current.MainWindow.Width = 0;
                Application.Current.MainWindow.Height = 0;

                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Application.Current.MainWindow.Top = (SystemParameters.PrimaryScreenHeight - Application.Current.MainWindow.Height) / 2.0;
                Application.Current.MainWindow.Left = (SystemParameters.PrimaryScreenWidth - Application.Current.MainWindow.Width) / 2.0;

                MessageBox.Show(this, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
                return;
            }
            //set desired size
            Application.Current.MainWindow.Width = SystemParameters.PrimaryScreenWidth * 80.0 / 100.0;
            // The window takes 80% of the primary screen, and that size is also the minimum, so it
            // can be enlarged but not shrunk. For example, a 1920x1080 screen gives a 1536x864
            // window at left 192, top 108.
            Application.Current.MainWindow.Height = SystemParameters.PrimaryScreenHeight * 80.0 / 100.0;
            Application.Current.MainWindow.MinHeight = Application.Current.MainWindow.Height;
            Application.Current.MainWindow.MinWidth = Application.Current.MainWindow.Width;

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Application.Current.MainWindow.Top = (SystemParameters.PrimaryScreenHeight - Application.Current.MainWindow.Height) / 2.0;
            Application.Current.MainWindow.Left = (SystemParameters.PrimaryScreenWidth - Application.Current.MainWindow.Width) / 2.0;
        }
        /// <summary>
        /// P/Invoke entry points into the native server.dll; byte arrays are passed as pointers to
        /// their contents.
        /// </summary>
        private static class Server
        {
            /// <summary>
            /// Returns a string pointer that the caller must release with FreeString after copying
            /// it.
            /// </summary>
            [DllImport(@"server.dll",
                CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode,
                EntryPoint = "Handle")]
            public static extern IntPtr Handle(byte[] data);

            [DllImport(@"server.dll",
                CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode,
                EntryPoint = "Log")]
            public static extern void Log(byte[] data);

            /// <summary>
            /// The callback pointer must stay valid for as long as native code may call it;
            /// StartDiscovery keeps its delegate alive through a GCHandle.
            /// </summary>
            [DllImport(@"server.dll",
                CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode,
                EntryPoint = "InitModules")]
            public static extern void InitModules(IntPtr pCallBack);

            [DllImport(@"server.dll",
                CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode,
                EntryPoint = "StartUpload")]
            public static extern void StartUpload(byte[] fileName);

            [DllImport(@"server.dll",
                CallingConvention = CallingConvention.StdCall,
                CharSet = CharSet.Unicode,
                EntryPoint = "FreeString")]
            public static extern void FreeString(IntPtr pString);
        }
    }


}
