/*
 * Supplies a window automation peer that reports no child elements, because GetChildrenCore
 * returns null instead of the base class's list of child peers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;

namespace CodeTrack
{
    public class FakeWindowsPeer : WindowAutomationPeer
    {
       public FakeWindowsPeer(System.Windows.Window window) : base(window)
       {
       }

       protected override System.Collections.Generic.List<System.Windows.Automation.Peers.AutomationPeer> GetChildrenCore()
       {
          return null;
       }
    }
}
