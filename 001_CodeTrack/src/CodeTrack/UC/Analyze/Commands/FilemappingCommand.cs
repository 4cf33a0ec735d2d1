/*
 * Takes a string parameter and asks the active document's store either to map code automatically
 * or to retry updating code; a missing or different parameter does nothing.
 */
using CodeTrack.Commands;
using CodeTrack.Controls.FloatingSearchBox;
using CodeTrack.Data;
using ICSharpCode.ILSpy;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CodeTrack.UC.Analyze.Commands
{
  public class FilemappingCommand : BaseCommand<AnalyzeViewModel>
  {
    public FilemappingCommand(AnalyzeViewModel context)
       : base(context)
    {
    }

    protected override async void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();
      
      string s = parameter as string;
      if (s == null)
        return;

      var store = ((StoreViewDocument)base.Context.ActiveDocument).Store;
      if (store == null)
        return;

      // Matching ignores case, so "auto" and "Auto" both reach AutoMap. Unknown strings fall
      // through without effect.
      switch (s.ToUpperInvariant())
      {
        case "AUTO":        store.AutoMap();          break;
        case "RETRY":       store.UpdateCode();       break;
      }
    }
  }
}
