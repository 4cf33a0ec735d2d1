/*
 * Holds an original path and its replacement path. Each setter raises a property-change
 * notification only when the new string differs from the current one.
 */
using CodeTrack.Base;

namespace CodeTrack.Data
{
	public class FileMapping : NotifyingEntity
	{
		private string _OriginalPath;
		public string OriginalPath
		{
			get { return _OriginalPath; }
			set
			{
				if (_OriginalPath == value) return;
				_OriginalPath = value;
				OnPropertyChanged("OriginalPath");
			}
		}

		private string _ReplacementPath;
		public string ReplacementPath
		{
			get { return _ReplacementPath; }
			set
			{
				if (_ReplacementPath == value) return;
				_ReplacementPath = value;
				OnPropertyChanged("ReplacementPath");
			}
		}


	}
}
