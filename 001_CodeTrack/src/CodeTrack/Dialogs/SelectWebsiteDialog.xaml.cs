/*
 * Shows a dialog that lists the web sites found in an IIS Express config file, so the user can
 * pick one and confirm with OK or Cancel. Setting ConfigFile fires a change callback that calls
 * UpdateAllSites, which reloads AllSites from the file; the grid binds to AllSites and
 * SelectedSite. In Express mode the constructor chooses a starting config file before
 * InitializeComponent runs, so the list is already filled when the XAML loads. The window's system
 * menu is removed and Alt+F4 is swallowed, so OK and Cancel are left as the ways to close it, and
 * each sets IsOkClicked for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using CodeTrack.Common;
using CodeTrack.Domain;
using CodeTrack.Helpers;
using Ookii.Dialogs.Wpf;
using Label = System.Reflection.Emit.Label;
using MessageBox = System.Windows.MessageBox;

namespace CodeTrack.Dialogs
{
	public partial class SelectWebsiteDialog
	{
		public static readonly DependencyProperty ExpressProperty = DependencyProperty.Register("Express", typeof(bool), typeof(SelectWebsiteDialog), new PropertyMetadata(false));

		public bool Express
		{
			get { return (bool)GetValue(ExpressProperty); }
			set { SetValue(ExpressProperty, value); }
		}
		/// <summary>
		/// An explicit configFile wins over the suggestion. The suggestion is the last saved IIS
		/// Express config, or Documents\IISExpress\config\applicationhost.config when no saved
		/// value ends in ".config". Outside Express mode ConfigFile stays null, so no list is
		/// loaded here.
		/// </summary>
		public SelectWebsiteDialog(string configFile = null, bool express = false)
		{
			this.Express = express;
			if (this.Express)
			{
				var configFileSetting = SettingsManager.LastIISExpressConfigFile;
				if (!configFileSetting.EndsWith(".config"))
					configFileSetting = null;
				var suggestedConfigFile = String.IsNullOrEmpty(configFileSetting) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "IISExpress", "config", "applicationhost.config") : configFileSetting;
				if (string.IsNullOrEmpty(configFile))
					this.ConfigFile = suggestedConfigFile;
				else
					this.ConfigFile = configFile;
			}

			InitializeComponent();
			// The window handle exists only once the window is loaded, so the style change has to
			// wait for this event.
			this.Loaded += WaitDialog_Loaded;
		}


		const int GWL_STYLE = -16;
		const int WS_SYSMENU = 0x80000;

		[DllImport("user32.dll", SetLastError = true)]
		static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll")]
		static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		/// <summary>
		/// Clears the WS_SYSMENU bit in the window style, which takes away the title bar's system
		/// menu and its close button.
		/// </summary>
		void WaitDialog_Loaded(object sender, RoutedEventArgs e)
		{
			var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
		}

		/// <summary>
		/// Alt+F4 comes in as a system key, so SystemKey is checked rather than Key. Marking it
		/// handled stops the window from closing without going through OK or Cancel.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (e.SystemKey == Key.F4 && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
			{
				e.Handled = true;
				return;
			}
			base.OnPreviewKeyDown(e);
		}

		public string ConfigFile
		{
			get { return (string)GetValue(ConfigFileProperty); }
			set { SetValue(ConfigFileProperty, value); }
		}

		public static readonly DependencyProperty ConfigFileProperty = DependencyProperty.Register("ConfigFile", typeof(string), typeof(SelectWebsiteDialog), new PropertyMetadata(null, OnConfigFilePropertyChanged));

		/// <summary>
		/// WPF calls this only when the value really changes, so picking the same path again does
		/// not reload the list. The Refresh button covers that case.
		/// </summary>
		private static void OnConfigFilePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((SelectWebsiteDialog)d).UpdateAllSites();
		}

		/// <summary>
		/// Replaces AllSites with a new list rather than changing the old one, so the AllSites
		/// property change is what updates the bound view.
		/// </summary>
		public void UpdateAllSites()
		{
			var allSitesRaw = IISExpressHelper.GetWebSites(this.ConfigFile);
			AllSites = allSitesRaw.Cast<ISelectDialogItem>().ToList();
		}

		public static readonly DependencyProperty AllSitesProperty = DependencyProperty.Register("AllSites", typeof(List<ISelectDialogItem>), typeof(SelectWebsiteDialog), new PropertyMetadata(null));

		public List<ISelectDialogItem> AllSites
		{
			get { return (List<ISelectDialogItem>)GetValue(AllSitesProperty); }
			set { SetValue(AllSitesProperty, value); }
		}

		public static readonly DependencyProperty SelectedSiteProperty = DependencyProperty.Register("SelectedSite", typeof(ISelectDialogItem), typeof(SelectWebsiteDialog), new PropertyMetadata(null));

		public ISelectDialogItem SelectedSite
		{
			get { return (ISelectDialogItem)GetValue(SelectedSiteProperty); }
			set { SetValue(SelectedSiteProperty, value); }
		}

		public string FrameworkVersion { get; set; }

		private void OkClicked(object sender, RoutedEventArgs e)
		{
			this.IsOkClicked = true;
			this.Close();
		}

		private void CancelClicked(object sender, RoutedEventArgs e)
		{
			this.IsOkClicked = false;
			this.Close();
		}

		public bool IsOkClicked { get; set; }

		private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{

		}

		/// <summary>
		/// If ConfigFile's folder is missing, the picker opens on the first logical drive. A null
		/// folder (no ConfigFile) is passed through as null. In Express mode the combined
		/// .config/.sln filter comes first, so it is the default choice.
		/// </summary>
		private void ClickSelectConfigFile(object sender, RoutedEventArgs e)
		{
			var ofd = new VistaOpenFileDialog();
			var dir = Path.GetDirectoryName(ConfigFile);
			ofd.InitialDirectory = dir == null || Directory.Exists(dir) ? dir : Environment.GetLogicalDrives().First();
			ofd.CheckFileExists = true;
			ofd.Filter = "Config files|*.config|All files|*.*";
			if (Express)
			{
				ofd.Filter = "Config or VS solution files (.config, .sln)|*.config;*.sln|" + ofd.Filter;
				ofd.Filter += "|Visual Studio Solution files (*.sln)|*.sln";
			}

			if (ofd.ShowDialog() == true)
			{
				// The extension check ignores case. For a solution, the config is looked up first
				// in the solution folder's .vs\config directory, then in every subfolder of the
				// solution folder. If neither search finds it, ConfigFile keeps its old value.
				if (Express && System.IO.Path.GetExtension(ofd.FileName).ToUpperInvariant() == ".SLN")
				{
					var dirName = System.IO.Path.GetDirectoryName(ofd.FileName);
					if (string.IsNullOrEmpty(dirName))
						return;

					var possibleHiddenVsDir = System.IO.Path.Combine(dirName, @".vs\config\");
					var configFileFound = false;
					if (Directory.Exists(possibleHiddenVsDir))
					{
						var firstVsIisExpressFile = Directory.GetFiles(possibleHiddenVsDir, "applicationhost.config").FirstOrDefault();
						if (firstVsIisExpressFile != null)
						{
							ConfigFile = firstVsIisExpressFile;
							configFileFound = true;
						}
					}

					if (!configFileFound)
					{
						var firstSearchedVsIisExpressFile = Directory.GetFiles(dirName, "applicationhost.config", SearchOption.AllDirectories).FirstOrDefault();
						if (firstSearchedVsIisExpressFile != null)
						{
							ConfigFile = firstSearchedVsIisExpressFile;
							configFileFound = true;
						}
					}
				}
				else
				{
					ConfigFile = ofd.FileName;
				}

				// Runs after any confirmed pick, even when no config was found for a chosen
				// solution. In that case the unchanged path is saved again.
				SettingsManager.LastIISExpressConfigFile = ConfigFile;
			}

		}

		private void ClickRefresh(object sender, RoutedEventArgs e)
		{
			UpdateAllSites();
		}

	}
}
