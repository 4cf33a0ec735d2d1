namespace CodeTrack.Data
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using processedData;

    public class ThreadState : CodeTrack.Base.NotifyingEntity
    {
        private ThreadInfo _Thread;
        private Boolean _Visible;
        /// <summary>
        /// Visible starts as a copy of thread.IsVisible. Later changes on either side, or a new
        /// Thread, do not update the other.
        /// </summary>
        public ThreadState(ThreadInfo thread)
        {
            _Thread = thread;
            _Visible = thread.IsVisible;
        }

        public ThreadInfo Thread
        {
            get { return _Thread; }
            set
            {
                if (_Thread == value) return;
                _Thread = value;
                OnPropertyChanged("Thread");
            }
        }

        public Boolean Visible
        {
            get { return _Visible; }
            set
            {
                if (_Visible == value) return;
                _Visible = value;
                OnPropertyChanged("Visible");
            }
        }
    }

    public class ThreadInfo : CodeTrack.Base.NotifyingEntity
    {
        private bool _IsVisible;

        public ThreadInfo()
        {
            // -1 means no lane yet; HasCalls tests the raw pair for it.
            StartLane = -1;
            EndLane = -1;

            RawStartLane = -1;
            RawEndLane = -1;

            IsVirtual = false;
            InternalOnly = false;
        }

        public Boolean    IsVirtual { get; set; }
        public Boolean    InternalOnly { get; set; }
        /// <summary>
        /// This property is used when we are expanding thread lanes to accomodate to all calls.
        /// E.g. physical thread stores 3 lanes, but during expansion to accomodate virtual call, we use 4 lanes, and
        /// the 2nd thread is this one. Then StartLane = 1 (since everything before fits), while EndLane=2, as they call use 1+1 = 2 lanes.
        /// (Call/Call1) (Call2/...) (Virtual/NewVirtualLane)
        /// <example>
        /// True case below, as these are 2 neighboring threads:
        /// 
        /// Thread3  [0->8] [ ]      [ ]      [ ]      [ ]      
        /// Thread4  [8-->8] [2-->8] [3-->8]  [5-->6]  [ ]      
        /// </example>
        /// </summary>
        public Int32      StartLane { get; set; }
        /// <summary>
        /// This property is used when we are expanding thread lanes to accomodate to all calls.
        /// E.g. physical thread stores 3 lanes, but during expansion to accomodate virtual call, we use 4 lanes, and
        /// the 1st thread is this one. Then StartLane = 0 (since everything before fits), while EndLane = 1 (the first lane)
        /// (Call/Call1) (Virtual/NewVirtualLane)
        /// <example>
        /// True case below, as these are 2 neighboring threads:
        /// 
        /// Thread3  [0->8] [ ]      [ ]      [ ]      [ ]      
        /// Thread4  [8-->8] [2-->8] [3-->8]  [5-->6]  [ ]      
        /// </example>
        /// </summary>
        public Int32      EndLane { get; set; }


        /// <summary>
        /// This property is specific only to physical lane coordinates.
        /// E.g. <code>0</code> if call goes to the 1st lane.
        /// </summary>
        public Int32 RawStartLane { get; set; }

        /// <summary>
        /// This property is specific only to physical lane coordinates.
        /// E.g. <code>0</code> if call stays only in the 1st lane (as Start==End).
        /// </summary>
        public Int32 RawEndLane { get; set; }

        /// <summary>
        /// Thread ID, same as processedData.ThreadInfo.ThreadId
        /// </summary>
        public UInt64    ThreadId { get; set; }
        /// <summary>
        /// Process ID, same as processedData.ThreadInfo.ProcessId
        /// </summary>
        public UInt32    ProcessId { get; set; }
        /// <summary>
        /// Name of the thread, same as processedData.ThreadInfo.Name
        /// </summary>
        public String    Name { get; set; }
        /// <summary>
        /// Lifetime of the thread, same as processedData.ThreadInfo.LifeTime
        /// </summary>
        public ThreadLifetime LifeTime
        {
            get;
            set;
        }
        /// <summary>
        /// Snapshot timestamps of the thread, same as processedData.ThreadInfo.SnapshotTimestamps
        /// </summary>
        public DateTime[]  SnapshotTimestamps
        {
            get;
            set;
        }
        /// <summary>
        /// Thread suspension, same as processedData.ThreadInfo.Suspensions
        /// </summary>
        public ThreadSuspension[]  Suspensions
        {
            get;
            set;
        }

        /// <summary>
        /// Only the raw lanes count here, so a thread with StartLane/EndLane set but raw lanes
        /// unset reports no calls.
        /// </summary>
        public Boolean HasCalls
        {
            get
            {
                return RawStartLane != -1 && RawEndLane != -1;
            }
        }

        /// <summary>
        /// Visibility of the thread, stored for persistence of thread visibilities
        /// </summary>
        public Boolean IsVisible
        {
            get { return _IsVisible; }
            set
            {
                if (value == _IsVisible) return;
                _IsVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        /// <summary>
        /// Null until it is assigned.
        /// </summary>
        public List<ObjectPtr<processedData.ThreadMethodCallInfo>> Sources;

#pragma warning disable 659
        #region Equals, GetHashCode, ToString, ==, !=, Remarks

        #region Object Overrides

        public override string ToString()
        {
            // Null when Name was never set.
            return Name;
        }

        #endregion

        #endregion
#pragma warning restore 659
    }

    public class Marker
    {
        public InfoTree.InfoTreeMethod Method;

        public CallColors Color;
    }

    /// <summary>
    /// Adds a sampling tree's counts and durations into the info tree methods its nodes point to.
    /// Totals only grow: the fields must be zeroed before a pass, and several nodes of one method
    /// sum into it.
    /// </summary>
    public class OwnTimeVisitor : SamplingTreeItemVisitor
    {
        private Boolean _handleInner = false;
        private Boolean _handleCycles = false;

        public OwnTimeVisitor(bool handleCycles, bool handleInner)
        {
            _handleCycles = handleCycles;
            _handleInner = handleInner;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void Visit(SamplingTreeItem item, int depth = -1)
        {
            var method = item as SamplingTreeMethod;
            var infoTreeMethod = item.InfoTreeItem as InfoTree.InfoTreeMethod;

            // Nodes that are not methods, or whose info tree item is not a method, add nothing.
            if (infoTreeMethod == null) return;
            if (method == null) return;

            infoTreeMethod._Count += method.Count;

            // Own time is the node's time less that of its method children. E.g. outer 100 with
            // children of 30 and 50 gives own 20. Sub-items of other kinds are not subtracted.
            var subOuterDuration = item.SubItems.OfType<SamplingTreeMethod>().Sum(n => n.OuterDuration);

            infoTreeMethod._OuterDuration += method.OuterDuration;
            infoTreeMethod._OwnOuterDuration += method.OuterDuration - subOuterDuration;

            // Without the flag the inner and own inner fields keep their previous values; the same
            // holds for cycles below.
            if (_handleInner)
            {
                var subInnerDuration = item.SubItems.OfType<SamplingTreeMethod>().Sum(n => n.InnerDuration);
                infoTreeMethod._InnerDuration += method.InnerDuration;
                infoTreeMethod._OwnInnerDuration += method.InnerDuration - subInnerDuration;
            }

            if (_handleCycles)
            {
                var subCyclesDuration = item.SubItems.OfType<SamplingTreeMethod>().Sum(n => n.RelativeThreadCycleDuration);

                infoTreeMethod._Cycles += method.RelativeThreadCycleDuration;
                infoTreeMethod._OwnCycles += method.RelativeThreadCycleDuration - subCyclesDuration;
            }
        }
    }

    public class GenericVisitor : SamplingTreeItemVisitor
    {
        private Action<SamplingTreeItem, int> _Action;

        public GenericVisitor(Action<SamplingTreeItem, int> action)
        {
            _Action = action;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void Visit(SamplingTreeItem item, int depth = -1)
        {
            // A null action makes the visitor do nothing.
            if (_Action != null)
                _Action(item, depth);
        }
    }

    public class GenericConditionalVisitor : SamplingTreeItemConditionalVisitor
    {
        private Func<SamplingTreeItem, bool> _Action;
        private Func<IEnumerable<SamplingTreeItem>, IEnumerable<SamplingTreeItem>> _OrderFunc;

        public GenericConditionalVisitor(Func<SamplingTreeItem, bool> action, Func<IEnumerable<SamplingTreeItem>,  IEnumerable<SamplingTreeItem>> orderFunc = null)
        {
            _Action = action;
            _OrderFunc = orderFunc;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override Boolean Visit(SamplingTreeItem item)
        {
            // A null action answers false for every item.
            return _Action != null && _Action(item);
        }

        public override IEnumerable<SamplingTreeItem> Order(IEnumerable<SamplingTreeItem> subItems)
        {
            // Without an order function the base order is kept.
            if (_OrderFunc == null)
                return base.Order(subItems);
            else
                return _OrderFunc(subItems);
        }
    }



}
