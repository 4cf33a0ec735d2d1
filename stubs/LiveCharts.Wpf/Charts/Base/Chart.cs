// Stand-in for LiveCharts.Wpf: holds only what CodeTrack calls.
using System.Windows;
using System.Windows.Controls;

namespace LiveCharts.Wpf.Charts.Base
{
    /// <summary>
    /// A control drawing its Series; it redraws on Update (or a new Series) while UpdaterState is Running.
    /// </summary>
    public abstract class Chart : Control
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(Chart),
                new PropertyMetadata(null, (d, e) => ((Chart)d).Update(false, false)));

        protected Chart()
        {
            ClipToBounds = true;
        }

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        public ColorsCollection SeriesColors { get; set; }

        public UpdaterState UpdaterState { get; set; }

        /// <summary>
        /// Ignores both arguments; in LiveCharts, force updates at once instead of waiting for the
        /// updater.
        /// </summary>
        public void Update(bool restartView, bool force)
        {
            if (UpdaterState == UpdaterState.Running)
            {
                InvalidateVisual();
            }
        }
    }
}
