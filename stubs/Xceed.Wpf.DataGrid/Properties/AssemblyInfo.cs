// Stand-in for Xceed.Wpf.DataGrid: holds only what CodeTrack calls.
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
