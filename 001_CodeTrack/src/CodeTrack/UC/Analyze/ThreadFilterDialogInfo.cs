/*
 * Holds an observable collection of ThreadState entries. Assigning a new collection raises a
 * change notification; assigning the same instance does nothing.
 */
using System.Collections.ObjectModel;
using CodeTrack.Data;
using CodeTrack.Base;

namespace CodeTrack.UC.Analyze
{
  public class ThreadFilterDialogInfo : NotifyingEntity
  {
    ObservableCollection<ThreadState> _Threads;
    public ObservableCollection<ThreadState> Threads
    {
      get
      {
        return _Threads;
      }

      set
      {
        if (value == _Threads) return;
        _Threads = value;
        OnPropertyChanged("Threads");
      }
    }
  }
}
