/*
 * Base class for one profiling trace. It holds the output file name, the chosen tracing level and
 * the extended properties, and it follows the profiling engine's state. The three mode flags
 * switch together, so setting one of them writes all three and raises every related change
 * notification. Engine and Core change handlers are moved whenever the engine or its core is
 * replaced, so profiling-stopped events keep reaching Core_PropertyChanged, which asks WPF to
 * recheck its commands. Custom serialization stores only the extended properties and the three
 * flags; derived types call Init from their deserialization constructors to restore them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CodeTrack.Base;
using CodeTrack.Common;
using CodeTrack.Engine;
using CodeTrack.UC.Collect;

namespace CodeTrack.Domain
{
	[DataContract]
	[Serializable]
	public abstract class TraceBase : NotifyingEntity, ISerializable
	{
		private string _Filename;
		private IInteraction _Interaction;
		private ProfileEngine _Engine;
		/// <summary>
		/// The core that Core_PropertyChanged is currently attached to, kept so the handler can be
		/// removed after the engine swaps in a new core.
		/// </summary>
		private EngineCore _PrevCore;
		private ExtendedTraceProperties _ExtendedProperties;
		private bool _IsInSamplingMode;
		private bool _IsInTracingMode;
		private bool _IsInDeepTraceMode;

		public abstract object SpecificInfo { get; }

		/// <summary>
		/// Deep trace is the starting mode. The default file name is the last trace directory, or a
		/// Traces folder next to the executable, plus 32 hex digits of a new GUID and ".ctr".
		/// Assigning it through the Filename setter also writes both values to the saved settings.
		/// </summary>
		public TraceBase()
		{
			this.IsInDeepTraceMode = true;

			Interaction = new Interaction();
			// The new Interaction is shared with ExtendedProperties, so both refer to the same
			// object.
			this.ExtendedProperties = new ExtendedTraceProperties { Interaction = this.Interaction };

			string lastTraceDir = SettingsManager.LastTraceDirectory;
			if (string.IsNullOrEmpty(lastTraceDir))
				lastTraceDir = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) ?? Environment.GetLogicalDrives().First(), "Traces");
			this.Filename = Path.Combine(lastTraceDir, Guid.NewGuid().ToString("N") + ".ctr");
		}

		/// <summary>
		/// Current tracecontainer that is containing this instance. 
		/// This can notably be null when a Trace is not saved yet
		/// </summary>
		public TraceContainer Origin { get; set; }

		/// <summary>
		/// Checks sampling, then tracing, then deep. Level checks in the reverse order. When both
		/// tracing and deep are set, which happens after IsInSamplingMode is set to false, this
		/// returns Tracing and Level returns DeepTracing.
		/// </summary>
		public TracingLevelTypes TracingLevel
		{
			get
			{
				if (this.IsInSamplingMode)
					return TracingLevelTypes.Sampling;

				if (this.IsInTracingMode)
					return TracingLevelTypes.Tracing;

				if (this.IsInDeepTraceMode)
					return TracingLevelTypes.DeepTracing;

				throw new Exception("Illegal tracing mode");
			}
		}

		public string Filename
		{
			get { return _Filename; }
			set
			{
				if (String.Equals(_Filename, value))
					return;
				_Filename = value;

				// GetDirectoryName returns null for a root path, so the root is saved in its
				// place. Every change of file name also updates the last-used directory and file
				// in the settings.
				var lastTraceDir = Path.GetDirectoryName(value) ?? Path.GetPathRoot(value);
				SettingsManager.LastTraceDirectory = lastTraceDir;
				SettingsManager.LastTraceFile = Path.GetFileName(value);

				OnPropertyChanged("Filename");
			}
		}

		public IInteraction Interaction
		{
			get { return _Interaction; }
			private set
			{
				if (_Interaction == value)
					return;
				_Interaction = value;
				OnPropertyChanged("Interaction");
			}
		}

		/// <summary>
		/// When profiling stops, command requery is queued on the application dispatcher, so
		/// buttons bound to commands recheck CanExecute on the UI thread.
		/// </summary>
		private void Core_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "IsProfiling")
			{
				if (!this.Engine.Core.IsProfiling)
				{
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => CommandManager.InvalidateRequerySuggested()));
				}
			}
		}

		public TracingLevelTypes Level
		{
			get
			{
				if (_IsInDeepTraceMode)
					return TracingLevelTypes.DeepTracing;
				if (_IsInTracingMode)
					return TracingLevelTypes.Tracing;
				if (_IsInSamplingMode)
					return TracingLevelTypes.Sampling;
				throw new Exception("Invalid state");
			}
		}

		public ProfileEngine Engine
		{
			get { return _Engine; }
			// Handlers are removed from the old engine and its core before the new ones are
			// attached, so an engine that has been replaced no longer calls into this trace.
			protected set
			{
				if (_Engine == value) return;

				if (_Engine != null)
				{
					_Engine.ProfilingFinished -= _Engine_ProfilingFinished;
					_Engine.PropertyChanged -= _Engine_PropertyChanged;
					if (_Engine.Core != null)
						_Engine.Core.PropertyChanged -= Core_PropertyChanged;
				}

				_Engine = value;

				if (_Engine != null)
				{
					_Engine.ProfilingFinished += _Engine_ProfilingFinished;
					_Engine.PropertyChanged += _Engine_PropertyChanged;
					_PrevCore = _Engine.Core;
					if (_Engine.Core != null)
						_Engine.Core.PropertyChanged += Core_PropertyChanged;
				}

				OnPropertyChanged("Engine");
			}
		}

		void _Engine_ProfilingFinished(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// When the engine replaces its core, the handler moves from the core in _PrevCore to the
		/// new one, and the new core becomes _PrevCore.
		/// </summary>
		private void _Engine_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Core")
			{

				if (_PrevCore != null)
					_PrevCore.PropertyChanged -= Core_PropertyChanged;

				_PrevCore = _Engine.Core;

				if (_Engine.Core != null)
					_Engine.Core.PropertyChanged += Core_PropertyChanged;
			}
		}

		public ExtendedTraceProperties ExtendedProperties
		{
			get { return _ExtendedProperties; }
			set
			{
				if (_ExtendedProperties == value)
					return;
				_ExtendedProperties = value;
				OnPropertyChanged("ExtendedProperties");
			}
		}

		public bool IsInSamplingMode
		{
			get { return _IsInSamplingMode; }
			// Setting a mode flag sets the other two to the opposite value. For example, setting
			// IsInTracingMode to true leaves sampling false, tracing true and deep false. All four
			// dependent notifications are raised, including the derived
			// IsInDeepTraceOrTracingMode.
			set
			{
				if (_IsInSamplingMode == value)
					return;

				_IsInSamplingMode = value;
				_IsInTracingMode = !value;
				_IsInDeepTraceMode = !value;

				OnPropertyChanged("IsInSamplingMode");
				OnPropertyChanged("IsInTracingMode");
				OnPropertyChanged("IsInDeepTraceMode");

				OnPropertyChanged("IsInDeepTraceOrTracingMode");
			}
		}

		public bool IsInTracingMode
		{
			get { return _IsInTracingMode; }
			set
			{
				if (_IsInTracingMode == value)
					return;

				_IsInSamplingMode = !value;
				_IsInTracingMode = value;
				_IsInDeepTraceMode = !value;

				OnPropertyChanged("IsInSamplingMode");
				OnPropertyChanged("IsInTracingMode");
				OnPropertyChanged("IsInDeepTraceMode");

				OnPropertyChanged("IsInDeepTraceOrTracingMode");
			}
		}

		public bool IsInDeepTraceMode
		{
			get { return _IsInDeepTraceMode; }
			set
			{
				if (value == _IsInDeepTraceMode)
					return;

				_IsInSamplingMode = !value;
				_IsInTracingMode = !value;
				_IsInDeepTraceMode = value;

				OnPropertyChanged("IsInSamplingMode");
				OnPropertyChanged("IsInTracingMode");
				OnPropertyChanged("IsInDeepTraceMode");

				OnPropertyChanged("IsInDeepTraceOrTracingMode");
			}
		}

		public bool IsInDeepTraceOrTracingMode
		{
			get { return this.IsInDeepTraceMode || this.IsInTracingMode; }
		}

		public virtual bool Validate(Panels panel, out string reason)
		{
			reason = null;

			// Panels numbered below 7 pass without checking the tracing level.
			if ((int)panel < 7)
				return true;

			switch (this.Level)
			{
				case TracingLevelTypes.Sampling:
					return true;
				case TracingLevelTypes.Tracing:
				case TracingLevelTypes.DeepTracing:
					return true;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		public virtual void StartProfiling(CancellationTokenSource cancellationTokenSource, Action beforePostProcessing, Action afterPostProcessing)
		{
		}
		public virtual void Flush()
		{
		}

		public virtual void StopProfiling()
		{
		}

		public virtual void Pause()
		{
		}

		public virtual void Record()
		{
		}

		public bool IsProfiling
		{
			get
			{
				// Each link is checked for null, so this reads false before any engine or core has
				// been assigned.
				return Engine != null && Engine.Core != null && Engine.Core.IsProfiling;
			}
		}

		public void InitializeOnOpen()
		{
			this.OnOpen();
		}

		public virtual void OnOpen()
		{
		}
		/// <summary>
		/// Filename, Engine and Interaction are not written, so after loading they come from Init
		/// and the owning code.
		/// </summary>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("ExtendedProperties", this.ExtendedProperties);
			info.AddValue("IsInSamplingMode", this.IsInSamplingMode);
			info.AddValue("IsInTracingMode", this.IsInTracingMode);
			info.AddValue("IsInDeepTraceMode", this.IsInDeepTraceMode);
		}

		/// <summary>
		/// Sets the backing fields directly, so the saved flags come back as they were, without the
		/// cross-setting or notifications done by the setters. Interaction is recreated and shared
		/// with the loaded ExtendedProperties, as in the default constructor.
		/// </summary>
		protected void Init(SerializationInfo info, StreamingContext context)
		{
			this._IsInSamplingMode = info.GetBoolean("IsInSamplingMode");
			this._IsInTracingMode = info.GetBoolean("IsInTracingMode");
			this._IsInDeepTraceMode = info.GetBoolean("IsInDeepTraceMode");


			this.ExtendedProperties = (ExtendedTraceProperties)info.GetValue("ExtendedProperties", typeof(ExtendedTraceProperties));
			this.Interaction = new Interaction();
			this.ExtendedProperties.Interaction = this.Interaction;


			string lastTraceDir = SettingsManager.LastTraceDirectory;
			if (string.IsNullOrEmpty(lastTraceDir))
				lastTraceDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) ?? Environment.GetLogicalDrives().First(), "Traces");
		}
	}
}
