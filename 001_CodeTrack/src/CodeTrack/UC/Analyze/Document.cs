/*
 * Base view model for one tab in the analysis area. It holds a back reference to the owning
 * AnalyzeViewModel, a header object shown for the tab, and a collection of extra toolbar items.
 * Each of these raises a change notification through NotifyingEntity when it is replaced.
 */
using System.Collections.ObjectModel;
using CodeTrack.Base;

namespace CodeTrack.UC.Analyze
{
    public class Document : NotifyingEntity
    {
        private AnalyzeViewModel _MasterViewModel;
        private object _Header;
        private ObservableCollection<object> _CustomToolbarItems;

        /// <summary>
        /// CustomToolbarItems is created here, so it is never null right after construction.
        /// </summary>
        public Document(AnalyzeViewModel masterViewModel)
        {
            CustomToolbarItems = new ObservableCollection<object>();
            MasterViewModel = masterViewModel;
        }

        public AnalyzeViewModel MasterViewModel
        {
            get { return _MasterViewModel; }
            private set
            {
                if (_MasterViewModel == value) return;
                _MasterViewModel = value;
                OnPropertyChanged("MasterViewModel");
            }
        }
        public object Header
        {
            get { return _Header; }
            set
            {
                // The comparison is by reference on object. Assigning an equal but separately
                // boxed value, such as a new boxed int, still counts as a change and notifies.
                if (_Header == value) return;
                _Header = value;
                OnPropertyChanged("Header");
            }
        }
        public ObservableCollection<object> CustomToolbarItems
        {
            get { return _CustomToolbarItems; }
            set
            {
                if (_CustomToolbarItems == value) return;
                _CustomToolbarItems = value;
                OnPropertyChanged("CustomToolbarItems");
            }
        }

        /// <summary>
        /// Empty hook that derived documents override to release their own resources when closed.
        /// </summary>
        public virtual void Close()
        { }
    }
}
