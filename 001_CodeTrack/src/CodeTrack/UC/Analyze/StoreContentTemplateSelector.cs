/*
 * Picks how a store document is rendered: the timeline template when its store has a timeline,
 * otherwise the sampling template. Other items, and documents without a store, get null. Both
 * templates come from the two properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace CodeTrack.UC.Analyze
{
    using CodeTrack.Data;

    public class StoreContentTemplateSelector : DataTemplateSelector
    {
         public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var sv = item as StoreViewDocument;
            if (sv == null || sv.Store==null) return null;

            if (sv.Store.HasTimeline)
                return TimelineTemplate;
            return SamplingTemplate;
        }

        public DataTemplate SamplingTemplate { get; set; }
        public DataTemplate TimelineTemplate { get; set; }
    }
}
