/*
 * Pairs the settings view with its view model. The view model is created first and made the
 * DataContext before the XAML loads, so bindings resolve at once. It exposes the settings tabs not
 * marked IgnoreInExport, and a dictionary of named commands for importing, exporting and resetting
 * deep-trace rules and settings.
 */
using CodeTrack.Base;
using CodeTrack.Commands;
using CodeTrack.Domain;
using CodeTrack.UC.Settings.Commands;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace CodeTrack.UC.Settings
{
   /// <summary>
   /// Interaction logic for SettingsView.xaml
   /// </summary>
   public partial class SettingsView : ContentControl
   {
      public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(SettingsViewModel), typeof(SettingsView), new PropertyMetadata(null));
      public SettingsView()
      {
         // This must come before InitializeComponent so the XAML bindings find the view model when
         // they are first evaluated.
         ViewModel = new SettingsViewModel(this);
         DataContext = ViewModel;
         InitializeComponent();
      }

      public SettingsViewModel ViewModel
      {
         get
         {
            return (SettingsViewModel)GetValue(ViewModelProperty);
         }
         set
         {
            SetValue(ViewModelProperty, value);
         }
      }
   }

   public class SettingsViewModel : NotifyingEntity
   {
      public SettingsView View { get; set; }
      public SettingsViewModel(SettingsView view)
      {
         // The string keys are the names the XAML uses to look up each command. Each command
         // receives this view model as its context.
         Commands = new Dictionary<string, ICommand>();
         Commands.Add("ImportDeepTrace", new ImportDeepTraceCommand(this));
         Commands.Add("ExportDeepTrace", new ExportDeepTraceCommand(this));
         Commands.Add("DefaultDeepTrace", new DefaultDeepTraceCommand(this));
         Commands.Add("ImportSettings", new ImportSettingsCommand(this));
         Commands.Add("ExportSettings", new ExportSettingsCommand(this));
         View = view;
      }

      private Dictionary<string, ICommand> _Commands;
      public Dictionary<string, ICommand> Commands
      {
         get
         {
            return _Commands;
         }
         set
         {
            // Assigning the same instance raises no change notification.
            if (_Commands == value)
               return;

            _Commands = value;
            OnPropertyChanged("Commands");
         }
      }

      public IEnumerable<SettingsTab> Tabs
      {
         get
         {
            // Recomputed on each read from SettingsManager.Tabs, skipping tabs marked
            // IgnoreInExport.
            return SettingsManager.Tabs.Where((n) => !n.IgnoreInExport);
         }
      }
   }
}
