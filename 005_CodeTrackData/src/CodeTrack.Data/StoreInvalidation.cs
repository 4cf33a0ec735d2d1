/*
 * Store invalidations travel as event args that carry a weakly held path of origins. The
 * dispatcher pushes each one into a subject. Per kind, the latest event is sampled every 10 ms,
 * and the sample reaches OnInvalidated. A selection change first refreshes the store's selected
 * calls and the matching tree selection. Then the public event is raised on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.Data
{
    public class StoreInvalidatedEventArgs : EventArgs
    {
        /// <summary>
        /// The origin is the newest entry in the path, or null if that object has been collected.
        /// </summary>
        public object Origin => OriginPath.LastOrDefault()?.Target;
        public List<WeakReference> OriginPath { get; private set; }
        public object[] Parameters { get; private set; }
        public StoreInvalidationEventKinds Kind { get; private set; }
        public StoreInvalidatedEventArgs(object origin, StoreInvalidationEventKinds kind, params object[] parameters)
        {
            OriginPath = new List<WeakReference>();
            OriginPath.Add(new WeakReference(origin));
            Kind = kind;
            Parameters = parameters;
        }

        /// <summary>
        /// The parent's path is copied and extended, so the parent's list is not changed.
        /// </summary>
        public StoreInvalidatedEventArgs(object origin, StoreInvalidatedEventArgs parent, StoreInvalidationEventKinds kind, params object[] parameters)
        {
            OriginPath = new List<WeakReference>(parent.OriginPath);
            OriginPath.Add(new WeakReference(origin));
            Kind = kind;
            Parameters = parameters;
        }

        public StoreInvalidatedEventArgs(object origin, List<WeakReference> originPath, StoreInvalidationEventKinds kind, params object[] parameters)
        {
            OriginPath = new List<WeakReference>(originPath);
            OriginPath.Add(new WeakReference(origin));
            Kind = kind;
            Parameters = parameters;
        }
    }

    public class StoreInvalidationDispatcher: IDisposable
    {
        private IDisposable _InvalidationSubscription;

        private Subject<StoreInvalidatedEventArgs> _Invalidations;

        [field: NonSerializedAttribute()]
        public event StoreInvalidatedEventHandler StoreInvalidated;
        private Store _Store;

        public StoreInvalidationDispatcher(Store store)
        {
            _Store = store;
            _Invalidations = new Subject<StoreInvalidatedEventArgs>();

            //invalidate max every 10ms, and group by kind
            //so we are sure we won't send out
            //multiple identical events
            //but also that we can merge
            //multiple selection changes into 1
            _InvalidationSubscription = _Invalidations.GroupBy(n => n.Kind)
                .SelectMany(n => n.Sample(TimeSpan.FromMilliseconds(10)))
                .Subscribe(Observer.Create<StoreInvalidatedEventArgs>(OnInvalidated));
        }

        protected void OnInvalidated(StoreInvalidatedEventArgs args)
        {

            //max 1 visit per target in origin path
            var count = args.OriginPath.Count(n => n.IsAlive && n.Target == _Store);
            if (count > 1)
            {
                return;
            }

            if (args.Kind == StoreInvalidationEventKinds.SelectionChanged)
            {
                //selection invalidations from infotreeitems. 
                _Store.TriggerPropertyChanged(nameof(Store.SelectedCalls));
                // The path is passed on, so the selection this causes carries where it came from.
                UpdateInfoTreeItem(args.OriginPath);
            }

            TriggerHandlerEvent(args);
        }

        private void TriggerHandlerEvent(StoreInvalidatedEventArgs args)
        {
            // When called from a non-UI thread, this queues itself on the UI dispatcher at Send
            // priority and returns. The second call passes this check and raises the event.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => { TriggerHandlerEvent(args); }));
                return;
            }

            StoreInvalidated?.Invoke(_Store, args);
        }

        public void Invalidate(StoreInvalidatedEventArgs args)
        {
            _Invalidations.OnNext(args);
        }

        public void Dispose()
        {
            _InvalidationSubscription.Dispose();
        }

        [HandleProcessCorruptedStateExceptions]
        internal unsafe void UpdateInfoTreeItem(List<WeakReference> origin)
        {


            // Only the first selected call is used to pick the tree item.
            var sc = _Store.GetSelectedCalls();
            if (sc == null || !sc.Any())
            {
                return;
            }
            // The selected entry is a raw address, read here as a Call struct.
            var call = *(Call*)(IntPtr)sc.First();
            InfoTreeMethod m = null;
            // If no method matches the offset, m stays null and is still passed to Select.
            _Store.AllMethods.TryGetValue(call.Method.MethodInfoOffset, out m);
            _Store.Select(m, origin);
        }
    }
}
