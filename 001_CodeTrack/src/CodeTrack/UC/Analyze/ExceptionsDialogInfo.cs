/*
 * Prepares a store's recorded exceptions for a dialog that groups them by thread or by class. The
 * constructor turns each raw exception into an ExceptionInfo with an absolute timestamp and its
 * ThreadInfo. It keeps only exceptions whose thread resolves and is visible. The two grouping
 * properties build two-level ExceptionGroup trees from that fixed array, and SetGrouping changes
 * the Grouping value that chooses between them.
 */
using CodeTrack.Base;
using CodeTrack.Data;
using CodeTrack.UC.Analyze.Commands;
using processedData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace CodeTrack.UC.Analyze
{
  public class ExceptionsDialogInfo : NotifyingEntity
  {
    public ExceptionInfo[] Items { get; private set; }
    public ICommand SetGrouping { get; private set; }
    public Store Store { get; set; }

    Groupings _Grouping;
    public Groupings Grouping
    {
      set
      {
        if (value == _Grouping)
          return;
        _Grouping = value;
        this.OnPropertyChanged("Grouping");
      }
      get
      {
        return _Grouping;
      }
    }

    public IEnumerable<object> ItemsByThread
    {
      get
      {
        // Sorting before grouping keeps items in time order, and groups appear in the order of
        // their first exception. Each read rebuilds the tree.
        return this.Items.OrderBy(n => n.Timestamp).GroupBy(n => n.Thread)
          .Select(n => new ExceptionGroup(n.Key, n.GroupBy(x => x.Class)
            .Select(x => new ExceptionGroup(new ExceptionClass(x.Key), x)))).ToList();
      }
    }
    public IEnumerable<object> ItemsByClass
    {
      get
      {
        return this.Items.OrderBy(n => n.Timestamp).GroupBy(n => n.Class)
          .Select(n => new ExceptionGroup(new ExceptionClass(n.Key), n.GroupBy(x => x.Thread)
            .Select(x => new ExceptionGroup(x.Key, x)))).ToList();
      }
    }

    

    public ExceptionsDialogInfo(Store store, AnalyzeViewModel vm)
    {
      Grouping = Groupings.ByClass;
      SetGrouping = new Commands.SetGroupingCommand(this);
      var gotoException = new GotoExceptionCommand(vm);
      Store = store;
      // Timestamps are milliseconds after DateOffset. For example, 1.5 ms becomes 15000 ticks
      // added to the offset, and any fraction below one tick is truncated.
      Items = Store.Exceptions.Select(n =>
        new ExceptionInfo()
        {
          Store = store,
          GotoException = gotoException,
          Thread = Store.GetThread(n.ThreadId, n.ProcessId),
          ProcessId = n.ProcessId,
          ThreadId = n.ThreadId,
          Message = n.Message,
          Class = n.ExceptionClass,
          Timestamp = Store.DateOffset + new System.TimeSpan((long)(n.Timestamp * TimeSpan.TicksPerMillisecond)),
        }).Where(n => n.Thread != null && n.Thread.IsVisible).ToArray();
    }
  }  
}
