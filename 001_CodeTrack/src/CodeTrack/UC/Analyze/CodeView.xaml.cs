using System.Windows.Controls;

namespace CodeTrack.UC.Analyze
{
  /// <summary>
  /// The code pane of a StoreViewDocument: the selected method's code and the file mapping.
  /// </summary>
  public partial class CodeView : UserControl
  {
    /// <summary>
    /// The constructor only loads the XAML markup.
    /// </summary>
    public CodeView()
    {
      InitializeComponent();
    }
  }
}
