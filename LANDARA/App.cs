/*
 * Starts the WPF application with a splash image and opens MainWindow.xaml as the startup window.
 * A named mutex makes a later copy of the process shut itself down when another copy already holds
 * the mutex.
 */
using System;
using System.Windows;
using System.Threading;


namespace LANDARA
{

	public class App : Application
	{

		/// <summary>
		/// Static, so the mutex stays referenced and held for the life of the process.
		/// </summary>
		private static Mutex _mutex = null;

		protected override void OnStartup(StartupEventArgs e)
		{
			// *** Mutex to run only one instance of the application ***
			_mutex = new Mutex(true, "Elnenix CCT", out bool createdNew);
			if (!createdNew)
			{
				// ** another instance already owns the mutex. close the new instance ***
				Current.Shutdown();
			}
			base.OnStartup(e);
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "6.0.0.0")]
		public void InitializeComponent()
		{
			this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
		}

		[STAThread]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "6.0.0.0")]
		public static void Main()
		{
            SplashScreen splash = new SplashScreen("splashscreen.png");
            // Passing true closes the splash automatically once the application has loaded.
            splash.Show(true);
			LANDARA.App app = new LANDARA.App();
			app.InitializeComponent();
			app.Run();
		}
	}
}
