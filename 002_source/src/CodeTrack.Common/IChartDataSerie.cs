/*
 * A chart data series that raises property and collection change events, storing (long, double)
 * value pairs with a name, legend and pen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace CodeTrack.Common
{
	public interface IChartDataSerie : INotifyPropertyChanged
	{
		event EventHandler CollectionChanged;
		List<Tuple<long, double>> Values { get; }
		string Name { get; set; }
		string Legend { get; set; }
		Pen Pen { get; set; }
		void Add(double value);
		bool HasData { get; }
	}
}
