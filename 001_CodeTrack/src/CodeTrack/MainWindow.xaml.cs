/*
 * Hosts the main window of the application. It switches between the collect, analyze, export,
 * settings and about views, and opens trace files into documents on the analyze tab. At
 * construction it creates one instance of each view, sets up Ctrl+F, and starts the update check
 * and the donate check. OpenFile loads a store on a worker task behind a cancellable wait dialog,
 * then docks the result in the analyze view. Changing SelectedContentKey swaps the shown view and
 * resizes the window for settings. Closing sends any pending usage and deep-trace feedback and
 * waits briefly for it, then saves the settings.
 */
using CodeTrack.Common;
using CodeTrack.Common.MethodRules;
using CodeTrack.Controls;
using CodeTrack.Data;
using CodeTrack.Dialogs;
using CodeTrack.Domain;
using CodeTrack.Engine;
using CodeTrack.FeedBack;
using CodeTrack.Feedback;
using CodeTrack.UC.Analyze;
using CodeTrack.UC.Export;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Xceed.Wpf.AvalonDock.Layout;
using System.IO;
using System.Diagnostics;
using MahApps.Metro.Controls;
namespace CodeTrack
{
   public partial class MainWindow : MetroWindow, IFloatingOwner
   {
      public static readonly DependencyProperty SelectedContentProperty = DependencyProperty.Register("SelectedContent", typeof(object), typeof(MainWindow), new PropertyMetadata(null));
      /// <summary>
      /// Defaults to COLLECT, and every change runs OnSelectedContentKeyChanged, which keeps
      /// SelectedContent in step with the key.
      /// </summary>
      public static readonly DependencyProperty SelectedContentKeyProperty = DependencyProperty.Register("SelectedContentKey", typeof(ViewModes), typeof(MainWindow), new PropertyMetadata(ViewModes.COLLECT, OnSelectedContentKeyChanged));
      public static readonly DependencyProperty FloatingContentProperty = DependencyProperty.Register("FloatingContent", typeof(object), typeof(MainWindow), new PropertyMetadata(null));
      /// <summary>
      /// Holds one view per mode, created once in the constructor, so switching tabs reuses the
      /// same instance and keeps its state.
      /// </summary>
      Dictionary<ViewModes, object> _Content;

      /// <summary>
      /// Returning FakeWindowsPeer makes UI automation see this window with no child peers.
      /// </summary>
      protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
      {
          return new FakeWindowsPeer(this);
      }

      public RoutedCommand FindCommand { get; set; }

      public MainWindow()
      {
         // Ctrl+F is bound to OnFind, which forwards to the current view only when that view
         // implements IFind.
         FindCommand = new RoutedCommand();
         FindCommand.InputGestures.Add(new KeyGesture(Key.F, ModifierKeys.Control));
         CommandBindings.Add(new CommandBinding(FindCommand, OnFind));

         ElevateCommand = (Application.Current as App).Commands["Elevate"];

         // The dictionary must be filled before SelectedContent is read by key. Otherwise the
         // indexer would throw KeyNotFoundException for the default COLLECT mode.
         _Content = new Dictionary<ViewModes, object>();
         _Content.Add(ViewModes.COLLECT, new UC.Collect.CollectView());
         _Content.Add(ViewModes.ANALYZE, new UC.Analyze.AnalyzeView());
         _Content.Add(ViewModes.EXPORT, new UC.Export.ExportView());
         _Content.Add(ViewModes.SETTINGS, new UC.Settings.SettingsView());
         _Content.Add(ViewModes.ABOUT, new UC.About.AboutView());
         SelectedContent = _Content[SelectedContentKey];

         // The window is its own DataContext, so the XAML binds directly to SelectedContent,
         // FloatingContent and the commands.
         DataContext = this;
         this.InitializeComponent();


         // With the NOVERSIONCHECK argument the update check is skipped and the donate check runs
         // at once on the calling thread.
         if (!Environment.GetCommandLineArgs().Contains("NOVERSIONCHECK"))
         {
            // The update check runs on a worker task. The donate check follows only when that
            // check found no newer version.
            Task.Factory.StartNew(CheckForUpdates).ContinueWith((result) =>
            {
               if (!(Application.Current as App).NewVersionAvailable)
                  CheckForDonate();
            });
         }
         else
         {
            CheckForDonate();
         }

      }

      /// <summary>
      /// Opening a file only starts when a store slot is free. The file is read off the UI thread,
      /// and either the error is reported or a new document is added to the analyze view. Being
      /// async void, callers cannot await it or catch its exceptions.
      /// </summary>
      public async void OpenFile(string filename)
      {
          var interaction = new Interaction();
          interaction.CanCancel = true;
          interaction.ShowCancel = true;
          var waitDiag = new FloatingDialog(interaction){ Owner = (MainWindow)System.Windows.Application.Current.MainWindow };
          // A null entry marks a free slot. If every slot of, for example, a four-element
          // collection is filled, the dialog shows "Cannot open more than 4 documents" with only
          // an OK button and returns.
          if (!Store.StoreCollection.Any((n) => n == null))
          {
              interaction.Content = string.Format("Cannot open more than {0} documents simultaneously.\nPlease close another document first.", Store.StoreCollection.Length);
              interaction.CanCancel = false;
              interaction.ShowCancel = false;
              interaction.ShowOk = true;

              waitDiag.Show();
              return;
          }
          waitDiag.Show();
          System.Exception openException = null;
          
          // Exceptions are stored in openException rather than thrown. The store is null in that
          // case, and also for any extension other than .ctr or .ctb.
          Store store = await Task<Store>.Factory.StartNew(() =>
          {
              try
              {
                  Store storeData = null;
                  if (Path.GetExtension(filename) == ".ctr")
                  {
                      interaction.Content = new WaitProgressInfo() { Progress = 0.0, Title = "Please wait while reading the codetrack binary file...", Status = "" };
                      storeData = new Store(filename, interaction);
                  }
                  else if (Path.GetExtension(filename) == ".ctb")
                  {
                      // For "trace.ctb" the preprocessor gets the base path "trace" and writes
                      // "trace.ctr", which is then read as the store.
                      string ctrFilename = filename.Replace(".ctb", ".ctr");
                      var preProcessor = new PreProcessor(filename.Substring(0, filename.Length - Path.GetExtension(filename).Length), ctrFilename, interaction, UsageTracker.Instance);
                      Exception ex;
                      preProcessor.Run(out ex, true);
                      if (ex != null)
                      {
                          openException = ex;
                          return null;
                      }
                      interaction.Content = new WaitProgressInfo() { Progress = 0.0, Title = "Please wait while reading the codetrack binary file...", Status = "" };
                      storeData = new Store(ctrFilename, interaction);
                  }
                  return storeData;
              }
              catch (System.Exception ex)
              {
                  openException = ex;
                  return null;
              }
          });
          // The wait dialog is closed before any error is shown, so the two dialogs do not
          // overlap.
          waitDiag.Close();
          if (openException != null)
          {
              // The exception goes to the application's IShowException when it provides one, and
              // to a plain message box otherwise.
              var exceptionHandler = System.Windows.Application.Current as IShowException;
              if (exceptionHandler != null)
              {
                  exceptionHandler.ShowException(openException);
              }
              else
              {
                  MessageBox.Show(openException.ToString());
              }
          }

         //Everything happens on the analyze tab
         var analyzeView = _Content[ViewModes.ANALYZE] as UC.Analyze.AnalyzeView;
         //Get the view model instance
         var analyzeViewModel = analyzeView.ViewModel;

         Document doc = null;
         var sdoc = doc as StoreViewDocument;
         if (sdoc == null || (store != null && sdoc.Store.HasTimeline != store.HasTimeline))
         {
            // A document is only created when a store was loaded and the user did not cancel in
            // the wait dialog.
            if (store != null && !interaction.CancellationToken.IsCancellationRequested)
            {
               doc = new StoreViewDocument(analyzeViewModel, store);
               if (store != null && !interaction.CancellationToken.IsCancellationRequested)
               {
                  // The new document goes into the first document pane found in the layout. When
                  // there is none, a new pane is inserted as the first child of the root panel.
                  var documentPane = analyzeViewModel.DockingManager.Layout.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
                  if (documentPane == null)
                  {
                     documentPane = new LayoutDocumentPane();
                     analyzeViewModel.DockingManager.Layout.RootPanel.InsertChildAt(0, documentPane);
                  }
                  // The document is appended at the end of the pane and made the selected tab.
                  documentPane.InsertChildAt(documentPane.ChildrenCount, new LayoutDocument() { Content = doc, Title = (string)doc.Header });
                  documentPane.SelectedContentIndex = documentPane.ChildrenCount - 1;
               }
            }
         }
         else if (sdoc.Group != null)
         {
            sdoc.Group.Store = store;
         }
         else
         {
            sdoc.Store = store;
         }

         // The analyze tab is shown even when loading failed or was cancelled.
         SetCurrentValue(SelectedContentKeyProperty, ViewModes.ANALYZE);
      }

      /// <summary>
      /// Stores any donate information on the App, then shows the donate dialog when more than
      /// eight hours have passed since it was last shown.
      /// </summary>
      public void CheckForDonate()
      {
          Donate donate = FeedbackService.GetDonate();
          if (donate != null)
          {
              (Application.Current as App).Donate = donate;
          }

          // If it was last shown at 10:00 and it is now 19:00, hours is 9, so the dialog shows and
          // the time is reset. A negative value, from a clock set back, also triggers it.
          var hours = DateTime.Now.Subtract(SettingsManager.DonateLastShown).TotalHours;
         if (hours < 0 || hours > 8)
         {
            SettingsManager.DonateLastShown = DateTime.Now;
            if (donate!=null)
            {
                (Application.Current as App).Donate = donate;
               var interaction = new Interaction()
               {
                  ShowOk = false,
                  Content = donate,
                  CanCancel = false,
                  ShowYesNo = true,
                  YesText = donate.YesText,
                  NoText = donate.NoText,
                  OnYes = () =>
                  {
                     Process.Start(donate.URL);
                  }
               };
               (Application.Current as App).ShowDialog(interaction);
            }
         }
      }


      /// <summary>
      /// Asks FeedbackService for the latest version and its upgrade location, stores both on the
      /// App, and shows a notice when that version is newer. Any exception is swallowed.
      /// </summary>
      public void CheckForUpdates()
      {
         Thread.CurrentThread.Name = "CheckForUpdates";
         (Application.Current as App).NewVersionAvailable = false;
         try
         {

            string currentVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(this.GetType().Assembly.Location).FileVersion;
            string upgradeLocation;
            string newVersionMessage;
            string newVersionTitle;
            string versionStr = FeedbackService.Init(currentVersion, out upgradeLocation, out newVersionMessage, out newVersionTitle);
            (Application.Current as App).LatestVersionLocation = upgradeLocation;
            (Application.Current as App).LatestVersion = versionStr;
            // System.Version compares component by component, so "1.2.10" counts as newer than
            // "1.2.9". If either string cannot be parsed, the exception is swallowed and no notice
            // appears.
            var newVersion = new Version(versionStr);
            var currentVersionObj = new Version(currentVersion);
            if (newVersion > currentVersionObj)
            {
               (Application.Current as App).NewVersionAvailable = true;
               var interaction = new Interaction()
               {
                  ShowOk = true,
                  Content = new NewVersionInfo() { Location = upgradeLocation, Version = versionStr, Message = (newVersionMessage ?? _DefaultUpdateMessage).Replace("#VERSION#", versionStr).Replace("#CURRENTVERSION#", currentVersion), Title = (newVersionTitle ?? _DefaultUpdateTitle).Replace("#VERSION#", versionStr).Replace("#CURRENTVERSION#", currentVersion) },
                  CanCancel = false
               };
               (Application.Current as App).ShowDialog(interaction);
            }
         }
         catch
         {
         }
      }

      /// <summary>
      /// #VERSION# and #CURRENTVERSION# are replaced with the latest and current versions. These
      /// defaults apply when the service returns no message or title.
      /// </summary>
      const string _DefaultUpdateMessage = "A new version (#VERSION#) is available.";
      const string _DefaultUpdateTitle = "Good news!";
      private void OnFind(object sender, ExecutedRoutedEventArgs e)
      {
         var trigger = UsageTracker.Track();
         var findable = SelectedContent as IFind;
         if (findable != null)
            findable.OnFind();
      }

      public ICommand ElevateCommand { get; private set; }
      public object SelectedContent
      {
         get { return (object)GetValue(SelectedContentProperty); }
         set { SetValue(SelectedContentProperty, value); }
      }

      public ViewModes SelectedContentKey
      {
         get { return (ViewModes)GetValue(SelectedContentKeyProperty); }
         set { SetValue(SelectedContentKeyProperty, value); }
      }

      double prevWidth;
      /// <summary>
      /// Swaps the shown view for the new mode. It widens the window to 950 on entering settings,
      /// and on leaving settings it saves the settings and restores the width.
      /// </summary>
      private static void OnSelectedContentKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         var main = (MainWindow)d;
         ViewModes newModus = (ViewModes)e.NewValue;

         var trigger = UsageTracker.Track((ViewModes)e.NewValue);
         main.SelectedContent = main._Content[(ViewModes)e.NewValue];

         //Resize main window when settings is viewed
         if (newModus == ViewModes.SETTINGS)
         {
             // A window 800 wide on a 1920 screen becomes 950 and prevWidth keeps 800. If the user
             // resizes it away from exactly 950, the width is left as it is.
             if (System.Windows.SystemParameters.PrimaryScreenWidth > 950 && main.ActualWidth < 950)
             {
                 main.prevWidth = main.Width;
                 main.Width = 950;
             }
         }
         else if ((ViewModes)e.OldValue == ViewModes.SETTINGS)
         {
             SettingsManager.Save();
             if (main.Width == 950)
                 main.Width = main.prevWidth;
         }
      }


      public object FloatingContent
      {
         get { return (object)GetValue(FloatingContentProperty); }
         set { SetValue(FloatingContentProperty, value); }
      }



      /// <summary>
      /// Feedback is sent only when the matching "Data collection" settings are on.
      /// </summary>
      protected override void OnClosing(CancelEventArgs e)
      {
         bool wait = false;
         bool waitUsage = false;
         if ((bool)SettingsManager.GetValue("Data collection", "Usage statistics"))
         {
             UsageTracker.SendFeedback();
             waitUsage = true;
         }
         if ((bool)SettingsManager.GetValue("Data collection", "Deeptrace sets"))
         {
            var sets = (Application.Current as App).GetChangedMethodSets();
            if (sets.Any())
            {
               string json = JsonConvert.SerializeObject(sets);
               FeedbackService.PostDeepTraceSets(json, DateTime.UtcNow);
               wait = true;
            }
         }
         if (wait)
         {
            // Each wait is capped at two seconds, so closing can be delayed by up to about four
            // seconds when both kinds of feedback were sent.
            FeedbackService.DeepTraceSetsSent.WaitOne(TimeSpan.FromSeconds(2));
         }
         if (waitUsage)
         {
              FeedbackService.UsageStatsSent.WaitOne(TimeSpan.FromSeconds(2));
         }

         // Settings are saved on every close, after the feedback waits.
         SettingsManager.Save();
         base.OnClosing(e);
      }
   }
}
