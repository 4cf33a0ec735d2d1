/*
 * Expands or collapses every node of a sampling tree, depending on whether the string parameter is
 * "ExpandAll" or "CollapseAll"; any other value does nothing. It is enabled only while the tree
 * has root items.
 */
using CodeTrack.Commands;
using CodeTrack.Common;
using CodeTrack.Data;
using System;
using System.Linq;
using System.Windows.Threading;

namespace CodeTrack.Controls.SamplingTree.Commands
{
    public class CollapseExpandCommand : BaseCommand<SamplingTree>
    {
        public CollapseExpandCommand(SamplingTree context) : base(context) { }


        protected override bool OnCanExecute(object parameter)
        {
            return Context.Items != null && Context.Items.Any();
        }

        protected override void OnExecute(object parameter)
        {
            var p = (string)parameter;
            // Covers the root items plus every node listed in AllSamplingMethods.
            var allItems = Context.Items.Concat(Context.AllSamplingMethods.SelectMany(n => n.Value)).ToList();

            if(p == "ExpandAll")
            {
                allItems.AsParallel().ForAll(n => { n.IsExpanded = true; });
            }
            else if(p == "CollapseAll")
            {
                // The selection is cleared while Silent is set, and the flag is reset immediately
                // afterwards.
                var selected = allItems.FirstOrDefault(n => n.IsSelected);

                if(selected != null)
                {
                    Context.Silent = true;
                    selected.IsSelected = false;
                    Context.Silent = false;
                }

                // Collapsing is deferred until the application is idle. Thread nodes are collapsed
                // in reverse list order.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => { allItems.OfType<SamplingTreeThread>().Reverse().ForEach(n => n.Collapse()); }));                
            }
            


        }
    }
}
