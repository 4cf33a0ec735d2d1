/*
 * Holds an array of trace session info items. Assigning the array raises no change notification.
 */
using CodeTrack.Base;
using CodeTrack.Data;
using System.Diagnostics.Eventing.Reader;
using System.Linq.Expressions;

namespace CodeTrack.UC.Analyze.Dialogs
{
  public class InformationDialogInfo : NotifyingEntity
  {
    public TraceSessionInfo[] SessionInfoItems { get; set; }    
  }
}
