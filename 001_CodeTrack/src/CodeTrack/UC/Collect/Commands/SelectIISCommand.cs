/*
 * Chooses the assembly to profile for an IIS trace and analyzes it on a background task. The
 * parameter picks the route. "FromWebServices" lists web-hosted services and uses the chosen
 * service's assembly or asks for a dll. "FromWebsites" lists sites and asks for a dll, starting in
 * the site's bin folder. Any other value asks for a dll directly and builds a manual item. Each
 * route sets Path and the application base, and cancelling any dialog returns early. A floating
 * wait dialog then stays up while the task peeks at and analyzes the dll.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using CodeTrack.Commands;
using System;
using CodeTrack.Common;
using CodeTrack.Controls;
using CodeTrack.Data;
using CodeTrack.Domain;
using CodeTrack.Feedback;
using CodeTrack.Helpers;
using CodeTrack.Dialogs;
using Microsoft.Win32;

namespace CodeTrack.UC.Collect.Commands
{
    public class SelectIISCommand : BaseCommand<CollectViewModel>
    {
        #region Constructors
		public SelectIISCommand(CollectViewModel context)
            : base(context)
        {
        }
        #endregion

        protected override bool OnCanExecute(object parameter)
        {
            return Context.Trace is IISTrace;
        }

        protected override void OnExecute(object parameter)
        {
            UsageTracker.Track(parameter);
            ((IISTrace)Context.Trace).IISItemInfo = null;
            // The parameter is compared as a string, so a non-string or unmatched value takes the
            // manual route.
            if ("FromWebServices".Equals(parameter))
            {
                var allServices = IISHelper.GetWebHostedServices();
                var selectUrlDialog = new SelectWebServiceDialog { AllServices = allServices };
                selectUrlDialog.Owner = Application.Current.MainWindow;
                selectUrlDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                selectUrlDialog.ShowDialog();
                if (!selectUrlDialog.IsOkClicked)
                    return;
                ((IISTrace) Context.Trace).IISItemInfo = selectUrlDialog.SelectedService;

                // When the service dialog already knows the assembly, no file dialog is shown.
                if (selectUrlDialog.SelectedServiceAssembly != null)
                {
                    ((IISTrace) Context.Trace).Path = selectUrlDialog.SelectedServiceAssembly;
                    Context.Trace.ExtendedProperties.ApplicationBase =
                        Path.GetDirectoryName(selectUrlDialog.SelectedServiceAssembly);
                }
                else
                {
                    var openFileDialog = new OpenFileDialog();
                    var trace = Path.GetDirectoryName(selectUrlDialog.SelectedService.Path);
                    // A null folder stays null, an existing folder is kept, and a missing one
                    // becomes the first logical drive.
                    openFileDialog.InitialDirectory = trace == null || Directory.Exists(trace) ? trace : Environment.GetLogicalDrives().First();
                    openFileDialog.Filter = "Dynamic Link Library files|*.dll";
                    var dialogResult = openFileDialog.ShowDialog();
                    // A null or false result means the dialog was cancelled, which ends the
                    // command before any analysis.
                    if (dialogResult == null || !dialogResult.Value || !dialogResult.HasValue)
                        return;
                    ((IISTrace)Context.Trace).Path = openFileDialog.FileName;
                    Context.Trace.ExtendedProperties.ApplicationBase = Path.GetDirectoryName(openFileDialog.FileName);
                }
            }
            else if ("FromWebsites".Equals(parameter))
            {
                var allWebsites = IISHelper.GetWebSites();
                var selectUrlDialog = new SelectWebsiteDialog(null, false);
                selectUrlDialog.AllSites = allWebsites.Cast<ISelectDialogItem>().ToList();
                selectUrlDialog.Owner = Application.Current.MainWindow;
                selectUrlDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                selectUrlDialog.ShowDialog();
                if (!selectUrlDialog.IsOkClicked)
                    return;
                ((IISTrace)Context.Trace).IISItemInfo = (IISItemInfo) selectUrlDialog.SelectedSite;

                var openFileDialog = new OpenFileDialog();

                // Example: a site at C:\inetpub\site opens in C:\inetpub\site\bin, or in
                // C:\inetpub\site when that bin folder is absent.
                openFileDialog.InitialDirectory = Path.Combine(((IISItemInfo)selectUrlDialog.SelectedSite).Path, "bin");
                if (!Directory.Exists(openFileDialog.InitialDirectory))
                {
                    openFileDialog.InitialDirectory = ((IISItemInfo) selectUrlDialog.SelectedSite).Path;
                }
                openFileDialog.Filter = "Dynamic Link Library files|*.dll";
                var dialogResult = openFileDialog.ShowDialog();
                if (dialogResult == null || !dialogResult.Value || !dialogResult.HasValue)
                    return;
                ((IISTrace)Context.Trace).Path = openFileDialog.FileName;
                Context.Trace.ExtendedProperties.ApplicationBase = Path.GetDirectoryName(openFileDialog.FileName);
            
            }
            else
            {
                var openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Dynamic Link Library files|*.dll";
                var dialogResult = openFileDialog.ShowDialog();
                if (dialogResult == null || !dialogResult.Value || !dialogResult.HasValue)
                    return;
                ((IISTrace)Context.Trace).Path = openFileDialog.FileName;
                Context.Trace.ExtendedProperties.ApplicationBase = Path.GetDirectoryName(openFileDialog.FileName);
                ((IISTrace)Context.Trace).IISItemInfo = new IISItemInfo
                {
                    AppPoolBitness = IISHelper.GetRuns32Bit() ? Bitnesses.x32 : Bitnesses.x64,
                    Description = "Manual",
                    Path = ((IISTrace)Context.Trace).Path,
                    Url = null
                };
            }

                // Every route that did not return arrives here with Path set to the chosen dll.
                Context.Trace.Interaction.Content = new WaitProgressInfo
                                                        {
                                                            Progress = 0,
                                                            Title = "Please wait while analyzing all assemblies in the executables folder...",
                                                            Status = ""
                                                        };
                var waitDiag = new FloatingDialog(Context.Trace.Interaction); 
                waitDiag.Owner = (MainWindow)Application.Current.MainWindow;
                var task = new System.Threading.Tasks.Task(() =>
                                                               {
                                                                   Exception exception;
                                                                   Context.Trace.ExtendedProperties.PeekAssembly(
                                                                       ((IISTrace) Context.Trace).Path,
                                                                       out exception);
                                                                   // On a failed peek, Path is cleared so the trace is
                                                                   // left without an assembly, and the dialog becomes
                                                                   // an OK message. Returning skips the posted close.
                                                                   if(exception!=null)
                                                                   {
                                                                       ((IISTrace) Context.Trace).Path = null;
                                                                       Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                                                                                                  { waitDiag.Interaction.ShowOk = true;
                                                                                                                  waitDiag.Interaction.Content = "Exception occured while analyzing dll:\n" + exception.Message;
                                                                                                                  })
                                                                           );
                                                                       return;
                                                                   
                                                                   }
                                                                   // On success, the assemblies are analyzed starting
                                                                   // from the dll, and the detected framework version
                                                                   // is copied to the trace.
                                                                   Context.Trace.ExtendedProperties.AnalyzeAssemblies(((IISTrace) Context.Trace).Path);
                                                                       ((IISTrace)Context.Trace).FrameworkVersion =
                                                                                    Context.Trace.ExtendedProperties.FrameworkVersion;
                                                                   // An assembly detected as x64 is downgraded to x32
                                                                   // when the item's app pool runs 32-bit. Other
                                                                   // combinations keep the detected bitness.
                                                                   if (Context.Trace.ExtendedProperties.Bitness == Bitnesses.x64 && 
                                                                                    ((IISTrace)Context.Trace).IISItemInfo.AppPoolBitness == Bitnesses.x32)
                                                                                {
                                                                                    Context.Trace.ExtendedProperties.Bitness =Bitnesses.x32;
                                                                                }
                                                                   
                                                                   // The close is posted to the UI thread, which owns
                                                                   // the window.
                                                                   Application.Current.Dispatcher.BeginInvoke(new Action(waitDiag.Close));
                                                               });
                // The posted close cannot run until this handler, including Show, has returned on
                // the UI thread.
                task.Start();
                waitDiag.Show();
        }
        private void RemoteProxyFaulted(object sender, EventArgs e)
        {
        }
    }
}
