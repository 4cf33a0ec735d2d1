/*
 * Wraps a trace for saving and loading, together with its kind and creation time. Assigning Trace
 * works out Type from the trace's runtime class, and a null or unlisted class throws. When
 * loading, Type is read first and chooses the concrete class the Trace entry is requested as.
 * Detail, also used by ToString, picks a display field that depends on Type.
 */
using System;
using System.Runtime.Serialization;

namespace CodeTrack.Domain
{
	[Serializable]
	public class TraceContainer : ISerializable
	{
		private TraceBase _trace;
		public TraceBase Trace
		{
			get { return _trace; }
			// The checks are made in this order and the first match decides Type. Because Type is
			// set only here, any trace accepted by this setter has a matching Type.
			set
			{
				if (value == null)
					throw new NotSupportedException("Trace in a tracecontainer cannot be null");
				_trace = value;
				if (_trace is CoreClrTrace)
					this.Type = TraceTypes.CoreCLR;
				else if (_trace is ProcessTrace)
					this.Type = TraceTypes.Process;
				else if (_trace is IISTrace)
					this.Type = TraceTypes.IIS;
				else if (_trace is IISExpressTrace)
					this.Type = TraceTypes.IISExpress;
				else if (_trace is ServiceTrace)
					this.Type = TraceTypes.Service;
				else if (_trace is RunningProcessTrace)
					this.Type = TraceTypes.RunningProcess;
				else
					throw new NotSupportedException("Cannot serialize a trace of type " + _trace.GetType());

			}
		}

		public string FileName { get; set; }

		public TraceTypes Type { get; private set; }

		public DateTime Timestamp { get; private set; }

		#region ISerializable
		/// <summary>
		/// FileName is not written and is empty after loading.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("Type", this.Type);
			info.AddValue("Trace", Trace);
			info.AddValue("Timestamp", Timestamp);
		}

		/// <summary>
		/// Timestamp is local time at creation and is restored unchanged when loading.
		/// </summary>
		public TraceContainer(TraceBase trace)
		{
			this.Trace = trace;
			this.Timestamp = DateTime.Now;
		}
		public TraceContainer(SerializationInfo info, StreamingContext context)
		{
			// The value is requested as a nullable TraceTypes and then cast. Type has to be known
			// before the trace can be read, because it decides which class to request.
			this.Type = (TraceTypes)info.GetValue("Type", typeof(TraceTypes?));
			this.Timestamp = info.GetDateTime("Timestamp");

			switch (this.Type)
			{
				case TraceTypes.CoreCLR:
					this.Trace = (CoreClrTrace)info.GetValue("Trace", typeof(CoreClrTrace));
					break;
				case TraceTypes.Process:
					this.Trace = (ProcessTrace)info.GetValue("Trace", typeof(ProcessTrace));
					break;
				case TraceTypes.RunningProcess:
					this.Trace = (RunningProcessTrace)info.GetValue("Trace", typeof(RunningProcessTrace));
					break;
				case TraceTypes.IIS:
					this.Trace = (IISTrace)info.GetValue("Trace", typeof(IISTrace));
					break;
				case TraceTypes.IISExpress:
					this.Trace = (IISExpressTrace)info.GetValue("Trace", typeof(IISExpressTrace));
					break;
				case TraceTypes.Service:
					this.Trace = (ServiceTrace)info.GetValue("Trace", typeof(ServiceTrace));
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		#endregion

		public override string ToString()
		{
			return Detail;
		}

		/// <summary>
		/// Each case casts _trace to the class that the Trace setter linked to that Type, so the
		/// cast matches whenever Type was set by that setter.
		/// </summary>
		public string Detail
		{
			get
			{
				var detail = "";
				switch (Type)
				{
					case TraceTypes.CoreCLR:
						detail = ((CoreClrTrace)this._trace).Arguments;
						break;
					case TraceTypes.Process:
						detail = ((ProcessTrace)this._trace).Process;
						break;
					case TraceTypes.RunningProcess:
						detail = ((RunningProcessTrace)this._trace).Path;
						break;
					case TraceTypes.IIS:
						detail = ((IISTrace)this._trace).Path;
						break;
					case TraceTypes.IISExpress:
						detail = ((IISExpressTrace)this._trace).Path;
						break;
					case TraceTypes.Service:
						detail = ((ServiceTrace)this._trace).ServiceName;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
				return detail;
			}
		}
	}
}
