/*
 * One recorded exception prepared for display, with its thread, class, message and absolute
 * timestamp. Through ITimelineBox it presents itself as a zero-width box at that instant, spanning
 * its thread's lanes, so the goto command can find it.
 */
using CodeTrack.Base;
using CodeTrack.UC.Analyze.Commands;
using processedData;
using System;
using System.Windows.Input;
using CodeTrack.Data;

namespace CodeTrack.UC.Analyze
{
  public class ExceptionInfo : ITimelineBox
  {
    public Store Store { get; internal set; }
    public uint ProcessId { get; internal set; }
    public ulong ThreadId { get; internal set; }
    public string Message { get; internal set; }
    public string Class { get; internal set; }
    public DateTime Timestamp { get; internal set; }
    public ThreadInfo Thread { get; internal set; }
    public ICommand GotoException { get; internal set; }

    #region ITimelineBox Interface
    DateTime ITimelineBox.From
    {
      get { return this.Timestamp; }
    }
    DateTime ITimelineBox.To
    {
      get { return this.Timestamp; }
    }

    int ITimelineBox.LaneStart
    {
      get { return this.Thread.StartLane; }
    }
    int ITimelineBox.LaneEnd
    {
      get { return this.Thread.EndLane; }
    }
    #endregion

    public override string ToString()
    {
      // Example: thread Main, class InvalidOperationException, time 12:03:04.25 and message "x"
      // give "[12:03:04.25 Main] InvalidOperationException : x". The F specifiers drop trailing
      // zero digits.
      var s = string.Format("[{0:HH:mm:ss.FFFFFFF} {1}] {2}", this.Timestamp, this.Thread.Name, this.Class);
      if (!string.IsNullOrEmpty(Message))
        s += " : " + this.Message;
      return s;
    }
  }
}
