/*
 * Groups several StoreViewDocument views of one store. Reading Store returns the first document's
 * store, or null when the group is empty. Setting Store pushes the value to every document
 * currently present, so documents added afterwards keep whatever store they already had. Add and
 * Remove ignore duplicates and absent entries, so a document added through Add appears at most
 * once. Setting Store raises no change notification of its own.
 */
using System;
using CodeTrack.Base;

namespace CodeTrack.UC.Analyze
{
    using System.Collections.ObjectModel;
    using System.Linq;

    using CodeTrack.Data;

    public class StoreViewDocumentGroup : NotifyingEntity
    {
        private ObservableCollection<StoreViewDocument> _Documents;
        public StoreViewDocumentGroup()
        {
            Documents = new ObservableCollection<StoreViewDocument>();
        }
        public CodeTrack.Data.Store Store
        {
            get
            {
                if (Documents.Count > 0)
                {
                    return Documents[0].Store;
                }
                return null;
            }
            set
            {
                // On an empty group this loop does nothing, and the getter still returns null
                // afterwards.
                foreach (var document in Documents)
                {
                    document.Store = value;
                }
            }
        }
        public ObservableCollection<StoreViewDocument> Documents
        {
            get { return _Documents; }
            set
            {
                if (_Documents == value) return;
                _Documents = value;
                OnPropertyChanged("Documents");
            }
        }

        public void Add(StoreViewDocument document)
        {
            if (Documents.Contains(document)) return;
            Documents.Add(document);
        }
        public void Remove(StoreViewDocument document)
        {
            if (!Documents.Contains(document)) return;
            Documents.Remove(document);
        }
    }
}
