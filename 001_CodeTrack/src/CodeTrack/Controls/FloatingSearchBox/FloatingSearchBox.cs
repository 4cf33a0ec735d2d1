using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using CodeTrack.Data.InfoTree;

namespace CodeTrack.Controls.FloatingSearchBox
{
    /// <summary>
    /// The search box over the analyze view (Ctrl+F): lists the info tree items whose name holds the typed text;
    /// Enter or a double click takes one as <see cref="Result"/> and closes it, Escape closes it without one.
    /// </summary>
    public class FloatingSearchBox : FloatingControl
    {
        private readonly InfoTreeItem[] _Items;
        private readonly TextBox _SearchText;
        private readonly ListBox _Matches;

        public FloatingSearchBox(IEnumerable<InfoTreeItem> items)
        {
            _Items = items == null ? new InfoTreeItem[0] : items.ToArray();

            _SearchText = new TextBox();
            _SearchText.TextChanged += (sender, e) => UpdateMatches();
            DockPanel.SetDock(_SearchText, Dock.Top);

            _Matches = new ListBox { Height = 300, DisplayMemberPath = "FilterText" };
            _Matches.MouseDoubleClick += (sender, e) => Choose();

            var panel = new DockPanel { MinWidth = 400 };
            panel.Children.Add(_SearchText);
            panel.Children.Add(_Matches);
            Content = panel;

            PreviewKeyDown += OnPreviewKeyDown;
            Loaded += (sender, e) => _SearchText.Focus();
        }

        /// <summary>
        /// The item chosen; null when the search was closed without one.
        /// </summary>
        public object Result { get; private set; }

        private void UpdateMatches()
        {
            var text = _SearchText.Text;
            _Matches.ItemsSource = string.IsNullOrEmpty(text)
                ? null
                : _Items.Where(n => n.FilterText != null && n.FilterText.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (_Matches.Items.Count > 0)
                _Matches.SelectedIndex = 0;
        }

        private void Choose()
        {
            if (_Matches.SelectedItem == null)
                return;
            Result = _Matches.SelectedItem;
            Close();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    Choose();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }
    }
}
