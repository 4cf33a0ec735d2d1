/*
 * Records a usage event when a range is clicked. The parameter is cast to Range, which throws
 * InvalidCastException for a non-null parameter of another type.
 */
using CodeTrack.Commands;
using CodeTrack.UC.Analyze.Dialogs;
using ICSharpCode.ILSpy;
using System;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Win32;
using ILSpy;
using CodeTrack.Controls;
using CodeTrack.Base;
using CodeTrack.Data;
using CodeTrack.Controls.FloatingSearchBox;

namespace CodeTrack.UC.Analyze.Commands
{
  public class RangeClickedCommand : BaseCommand<AnalyzeViewModel>
  {
    public RangeClickedCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override async void OnExecute(object parameter)
    {
      CodeTrack.Feedback.UsageTracker.Track();
      
      Range r = (Range)parameter;
    }
  }
}
