/*
 * Switches an exceptions dialog between grouping modes named by a string parameter.
 */
using CodeTrack.Commands;
using System;

namespace CodeTrack.UC.Analyze.Commands
{
  public class SetGroupingCommand : BaseCommand<ExceptionsDialogInfo>
  {
    public SetGroupingCommand(ExceptionsDialogInfo context)
      :base(context)
    {
    }

    protected override bool OnCanExecute(object parameter)
    {
      // Disabled for the mode already active, compared by enum name. Enum.Parse throws for a name
      // that is not a Groupings member.
      return base.Context.Grouping.ToString() != (string)parameter;
    }

    protected override async void OnExecute(object parameter)
    {
      base.Context.Grouping = (Groupings)Enum.Parse(typeof(Groupings), (string)parameter);
    }
  }
}
