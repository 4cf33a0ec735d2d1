/*
 * Keeps Durations, the tick durations of the calls the statistics pane shows, in step with the
 * bound Store. Setting Store moves the subscription to the InvalidationDispatcher from the old
 * store to the new one and recomputes at once. After that, a change of call selection, a change of
 * info tree selection, a marked call or a finished store calculation recomputes. Update uses the
 * selected calls when there are any, else every call of the selected info tree method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CodeTrack.Data;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.Controls.Statistics {
    /// <summary>
    /// The statistics pane of a StoreViewDocument: the durations (ticks) of the selected calls, else of the calls of the
    /// selected method of the info tree.
    /// </summary>
    public partial class StatisticsView : UserControl {
        public static readonly DependencyProperty StoreProperty = DependencyProperty.Register("Store", typeof(Store), typeof(StatisticsView), new PropertyMetadata(null, OnStorePropertyChanged));
        public static readonly DependencyProperty DurationsProperty = DependencyProperty.Register("Durations", typeof(IEnumerable<long>), typeof(StatisticsView), new PropertyMetadata(null));

        public StatisticsView() {
            InitializeComponent();
        }

        public Store Store {
            get { return (Store)GetValue(StoreProperty); }
            set { SetValue(StoreProperty, value); }
        }

        public IEnumerable<long> Durations {
            get { return (IEnumerable<long>)GetValue(DurationsProperty); }
            set { SetValue(DurationsProperty, value); }
        }

        private static void OnStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var view = (StatisticsView)d;
            var oldStore = e.OldValue as Store;
            if (oldStore != null) {
                // Unsubscribing from the old store stops its later invalidations from updating a
                // view that now shows another store.
                oldStore.InvalidationDispatcher.StoreInvalidated -= view.OnStoreInvalidation;
            }
            var newStore = e.NewValue as Store;
            if (newStore != null) {
                newStore.InvalidationDispatcher.StoreInvalidated += view.OnStoreInvalidation;
            }
            // Recomputing here also covers a Store set to null, which clears Durations.
            view.Update();
        }

        private void OnStoreInvalidation(object sender, StoreInvalidatedEventArgs e) {
            switch (e.Kind) {
                case StoreInvalidationEventKinds.SelectionChanged:
                case StoreInvalidationEventKinds.SelectedInfoTreeItemChanged:
                case StoreInvalidationEventKinds.CallMarked:
                case StoreInvalidationEventKinds.StoreCalculationFinished:
                    Update();
                    break;
            }
        }

        /// <summary>
        /// Selected calls win. When none are selected and the info tree item is a method, every
        /// call from FirstCallPtr to LastCallPtr whose method offset matches is taken. When neither
        /// applies, Durations becomes an empty list rather than null.
        /// </summary>
        private unsafe void Update() {
            var store = Store;
            if (store == null) {
                Durations = null;
                return;
            }
            IEnumerable<long> calls = store.GetSelectedCalls();
            var method = store.GetSelectedInfoTreeItem() as InfoTreeMethod;
            if (!calls.Any() && method != null) {
                calls = store.IterateCalls(store.FirstCallPtr, store.LastCallPtr, n => n.Value.Method.MethodInfoOffset == method._offset);
            }
            // ToList evaluates the query once, so the pane gets a fixed list instead of a query
            // that would walk the calls again on each enumeration.
            Durations = calls.Select(n => store.GetMethodCallSmallInfo(n).Duration.Ticks).ToList();
        }
    }
}
