/*
 * Selects one call, identified by a long id, in the active document's store.
 */
using CodeTrack.Commands;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Win32;
using CodeTrack.Base;
using ILSpy;
using CodeTrack.Data;

namespace CodeTrack.UC.Analyze.Commands
{
  public class SelectItemCommand : BaseCommand<AnalyzeViewModel>
  {
    public SelectItemCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override void OnExecute(object parameter)
    {
      var store = ((StoreViewDocument)base.Context.ActiveDocument).Store;
      if (store == null)
        return;
      if (parameter == null)
        return;
      
      // The parameter must be a boxed long. The origin combines the view model's origin with this
      // command, added through OriginHelper.AddWeak.
      store.SetSelectedCalls(new long[] {(long)parameter }, OriginHelper.AddWeak(OriginHelper.ToOrigin(base.Context), this));
    }
  }
}
