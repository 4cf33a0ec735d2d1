/*
 * Switches how the active store shows code: as C#, VB or IL, or as the original source file.
 * CanExecute allows every language name except SOURCECODE without further checks. SOURCECODE is
 * allowed only when the store's code document names a source file that exists on disk. Execute
 * replaces the store's CodeLanguage with a new ILSpy language instance, or with null for source
 * code.
 */
using CodeTrack.Commands;
using CodeTrack.Data;
using ICSharpCode.ILSpy;
using ILSpy;
using System;
using System.IO;
using System.Windows.Threading;

namespace CodeTrack.UC.Analyze.Commands
{
  public class SelectCodeLanguageCommand : BaseCommand<AnalyzeViewModel>
  {
    public SelectCodeLanguageCommand(AnalyzeViewModel context)
      : base(context)
    {
    }

    protected override bool OnCanExecute(object parameter)
    {
      var s = parameter as string;
      if (s == null)
        return false;
      // Non-source choices stay enabled even when there is no active document or store.
      if (s.ToUpperInvariant() != "SOURCECODE")
        return true;
      var store  = ((StoreViewDocument)base.Context?.ActiveDocument)?.Store;
      if (store == null)
        return false;
      var file = (store.CodeDocument as CodeDocument)?.SourceFile;
      return !string.IsNullOrEmpty(file) && File.Exists(file);
    }

    protected override async void OnExecute(object parameter)
    {
      var language = parameter as string;
      CodeTrack.Feedback.UsageTracker.Track(language);
      
      if (language == null)
        return;

      var store = ((StoreViewDocument)base.Context.ActiveDocument).Store;
      if (store == null)
        return;

      switch (language.ToUpperInvariant())
      {
        case "C#":          if (store.CodeLanguage is ICSharpCode.ILSpy.CSharpLanguage)                     return;  store.CodeLanguage = new ICSharpCode.ILSpy.CSharpLanguage();               break;
        case "VB":          if (store.CodeLanguage is ICSharpCode.ILSpy.VB.VBLanguage)                      return;  store.CodeLanguage = new ICSharpCode.ILSpy.VB.VBLanguage();                break;
        case "IL":          if (store.CodeLanguage is ICSharpCode.ILSpy.ILLanguage)                         return;  store.CodeLanguage = new ICSharpCode.ILSpy.ILLanguage(true);       break;
        case "SOURCECODE":                                                                                           store.CodeLanguage = null;                                          break;          
      }
    }

    
  }
}
