/*
 * Runs the collect wizard's panel switching. The constructor creates a CollectViewModel, makes it
 * the DataContext and listens for its PanelIndex changes. Each change becomes a 150 ms animation
 * of this view's own double PanelIndex, from its current value to the new panel number, so XAML
 * bound to it passes through the values in between.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace CodeTrack.UC.Collect
{
	public partial class CollectView : ContentControl
	{
		public static readonly DependencyProperty PanelIndexProperty = DependencyProperty.Register("PanelIndex", typeof(double), typeof(CollectView), new PropertyMetadata(0.0));
		public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(CollectViewModel), typeof(CollectView), new PropertyMetadata(null));

		public CollectView()
		{
			// The model is assigned and made DataContext before InitializeComponent, so bindings
			// created while the XAML loads already find it.
			ViewModel = new CollectViewModel();
			ViewModel.PropertyChanged += ViewModel_PropertyChanged;
			DataContext = ViewModel;
			InitializeComponent();
		}

		private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ViewModel.PanelIndex))
			{
				// The Panels enum value is cast to int to get the target panel number.
				NavigateToPanel((int)ViewModel.PanelIndex);
			}
		}

		public double PanelIndex
		{
			get { return (double)GetValue(PanelIndexProperty); }
			set { SetValue(PanelIndexProperty, value); }
		}

		public CollectViewModel ViewModel
		{
			get { return (CollectViewModel)GetValue(ViewModelProperty); }
			set { SetValue(ViewModelProperty, value); }
		}

		public void NavigateToPanel(int index)
		{
			Storyboard sb = new Storyboard();
			// The animation starts from the current, possibly still animating, value, so a second
			// navigation continues from where the first one had got to.
			DoubleAnimation da = new DoubleAnimation(this.PanelIndex, index, new Duration(TimeSpan.FromMilliseconds(150)));
			Storyboard.SetTarget(sb, this);
			Storyboard.SetTargetProperty(sb, new PropertyPath(nameof(PanelIndex)));
			sb.Children.Add(da);
			this.BeginStoryboard(sb);
		}
	}
}
