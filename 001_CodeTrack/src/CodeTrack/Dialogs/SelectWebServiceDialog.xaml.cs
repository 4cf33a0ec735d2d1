/*
 * Dialog for choosing a service from AllServices that works out which assembly in the service's
 * bin folder implements it, storing that assembly's path and runtime version. On each selection
 * the service file is read for its Service="..." attribute. Text after the first comma names the
 * assembly; without a comma, each DLL is loaded reflection-only until one defines the type. The
 * system menu is removed and Alt+F4 is swallowed, so OK or Cancel close the dialog and IsOkClicked
 * records which one was used.
 */
using CodeTrack.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace CodeTrack.Dialogs
{
    public partial class SelectWebServiceDialog
    {
        /// <summary>
        /// Window style index and system-menu bit; clearing the bit removes the title-bar menu and
        /// the close button.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public SelectWebServiceDialog()
        {
            InitializeComponent();
            Loaded += WaitDialog_Loaded;
        }

        /// <summary>
        /// The window handle is available once the window has loaded; only the system-menu bit is
        /// cleared and the other style bits are kept.
        /// </summary>
        private void WaitDialog_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Alt+F4 arrives as a system key; marking it handled stops the window closing that
            // way, while other keys reach the base handler.
            if (e.SystemKey == System.Windows.Input.Key.F4 && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Dependency properties let XAML bind the service list, the chosen service and the
        /// resolved assembly path.
        /// </summary>
        public List<IISItemInfo> AllServices
        {
            get { return (List<IISItemInfo>)GetValue(AllServicesProperty); }
            set { SetValue(AllServicesProperty, value); }
        }

        public static readonly DependencyProperty AllServicesProperty =
            DependencyProperty.Register("AllServices", typeof(List<IISItemInfo>), typeof(SelectWebServiceDialog), new PropertyMetadata());

        public string SelectedServiceAssembly
        {
            get { return (string)GetValue(SelectedServiceAssemblyProperty); }
            set { SetValue(SelectedServiceAssemblyProperty, value); }
        }

        public static readonly DependencyProperty SelectedServiceAssemblyProperty =
            DependencyProperty.Register("SelectedServiceAssembly", typeof(string), typeof(SelectWebServiceDialog), new PropertyMetadata());

        public IISItemInfo SelectedService
        {
            get { return (IISItemInfo)GetValue(SelectedServiceProperty); }
            set { SetValue(SelectedServiceProperty, value); }
        }

        public static readonly DependencyProperty SelectedServiceProperty =
            DependencyProperty.Register("SelectedService", typeof(IISItemInfo), typeof(SelectWebServiceDialog), new PropertyMetadata());

        /// <summary>
        /// Plain property without change notification, set during OnSelectionChanged to the
        /// assembly's ImageRuntimeVersion or to null.
        /// </summary>
        public string FrameworkVersion
        {
            get; set;
        }

        private void OkClicked(object sender, RoutedEventArgs e)
        {
            IsOkClicked = true;
            Close();
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            IsOkClicked = false;
            Close();
        }

        /// <summary>
        /// False by default and after Cancel; true only after OK.
        /// </summary>
        public bool IsOkClicked
        {
            get; set;
        }

        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Reset first so that a failed lookup does not keep the previous service's version.
            FrameworkVersion = null;
            if (this.SelectedService != null && !string.IsNullOrEmpty(this.SelectedService.Path) && File.Exists(this.SelectedService.Path))
            {
                try
                {
                    var fileContents = File.ReadAllText(this.SelectedService.Path);
                    // Captures the quoted value after Service=, e.g. Service="My.Ns.Svc, MyLib"
                    // gives "My.Ns.Svc, MyLib".
                    var exp = new Regex("Service\\=\\\"([^\\\"]*?)\\\"");
                    var match = exp.Match(fileContents);
                    var service = match.Groups[1].Value;
                    var parts = service.Split(new[] { ',' });
                    if (parts.Length > 1)
                    {
                        // Everything after the first comma, rejoined and trimmed, is compared with
                        // each DLL's simple name: "MyLib" in the example.
                        var assemblyName = string.Join(",", parts.Skip(1)).Trim();
                        // Only the top level of bin is searched; files that are not .NET
                        // assemblies throw BadImageFormatException and are skipped.
                        foreach (var file in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(this.SelectedService.Path), "bin"), "*.dll", SearchOption.TopDirectoryOnly))
                        {
                            AssemblyName an;
                            try { an = AssemblyName.GetAssemblyName(file); }
                            catch (BadImageFormatException) { continue; }
                            if (an.Name == assemblyName)
                            {
                                this.SelectedServiceAssembly = file;
                                // The resolve handlers are attached only around the load and
                                // removed in finally, so dependencies are taken from the same bin
                                // folder and the hooks never outlive this call. A failed load
                                // leaves the path set but FrameworkVersion null.
                                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;
                                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;
                                try
                                {
                                    var Assembly = System.Reflection.Assembly.ReflectionOnlyLoadFrom(file);
                                    FrameworkVersion = Assembly.ImageRuntimeVersion;
                                }
                                catch (Exception)
                                {
                                }
                                finally
                                {
                                    AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= CurrentDomain_ReflectionOnlyAssemblyResolve;
                                    AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_ReflectionOnlyAssemblyResolve;
                                }
                                // Returning here keeps the match; leaving the loops falls through
                                // to clearing SelectedServiceAssembly.
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Without an assembly name, each DLL is loaded in turn and asked for the
                        // type. The first one that defines it wins, and a load failure moves on to
                        // the next file.
                        var typeName = parts[0];
                        var assemblyPath = Path.Combine(Path.GetDirectoryName(this.SelectedService.Path), "bin");
                        foreach (var file in Directory.GetFiles(assemblyPath, "*.dll", SearchOption.TopDirectoryOnly))
                        {
                            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;
                            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;
                            try
                            {
                                var Assembly = System.Reflection.Assembly.ReflectionOnlyLoadFrom(file);
                                var type = Assembly.GetType(typeName);
                                if (type != null)
                                {
                                    FrameworkVersion = Assembly.ImageRuntimeVersion;
                                    this.SelectedServiceAssembly = file;
                                    return;
                                }
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= CurrentDomain_ReflectionOnlyAssemblyResolve;
                                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_ReflectionOnlyAssemblyResolve;
                            }

                        }
                    }
                    // Reached when no DLL matched.
                    this.SelectedServiceAssembly = null;
                }
                catch(Exception)
                {
                    // Any read, regex or directory error, such as a missing bin folder, clears the
                    // selection.
                    this.SelectedServiceAssembly = null;
                }
            }
            else
            {
                this.SelectedServiceAssembly = null;
            }

        }

        /// <summary>
        /// Resolves a dependency by comparing its full display name with each DLL in the selected
        /// service's bin folder and loading the match reflection-only; null lets the runtime fail
        /// the load. SelectedService is non-null here because the handler is attached only after
        /// that check.
        /// </summary>
        private System.Reflection.Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(this.SelectedService.Path), "bin"), "*.dll", SearchOption.TopDirectoryOnly))
            {
                AssemblyName an;
                try { an = AssemblyName.GetAssemblyName(file); }
                catch (BadImageFormatException) { continue; }
                if (an.FullName == args.Name)
                {
                    return System.Reflection.Assembly.ReflectionOnlyLoadFrom(file);
                }
            }

            return null;
        }
    }
}
