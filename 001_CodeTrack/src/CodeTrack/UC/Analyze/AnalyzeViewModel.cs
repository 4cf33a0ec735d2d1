/*
 * Serves as the view model behind the analysis view. It keeps a name-keyed table of commands for
 * the view to bind to, tracks the active document, and lists the open documents by walking the
 * AvalonDock layout of the view's docking manager. Each command is built with this view model as
 * its context, except "Find", which is taken from the main window. It subscribes to the
 * application's LastKnownFilesUpdated event and answers by raising a change for
 * LastKnownTraceFilesArray, whose getter rereads session overviews from disk on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using CodeTrack.Base;
using CodeTrack.Data;
using CodeTrack.UC.Analyze.Commands;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;

namespace CodeTrack.UC.Analyze
{
    public class AnalyzeViewModel : NotifyingEntity
    {
        private Dictionary<string, ICommand> _Commands;
        private Document _ActiveDocument;

        public AnalyzeView View { get; set; }

        /// <summary>
        /// The casts to App and MainWindow throw InvalidCastException unless the running
        /// application and its main window are those types. View must be assigned before
        /// DockingManager or AllDocuments is read, because both reach through it.
        /// </summary>
        public AnalyzeViewModel(AnalyzeView view)
        {
            ((App) System.Windows.Application.Current).LastKnownFilesUpdated += AnalyzeViewModel_LastKnownFilesUpdated;
            View = view;
            Commands = new Dictionary<string, ICommand>();
            Commands.Add("OpenFile", new OpenFileCommand(this));
            Commands.Add("OpenFromFile", new OpenFromFileCommand(this));
            Commands.Add("OpenFromOther",new OpenFromOtherCommand(this));
            Commands.Add("ZoomTo", new ZoomToCommand(this));
            Commands.Add("SelectItem", new SelectItemCommand(this));
            Commands.Add("Find", ((MainWindow) System.Windows.Application.Current.MainWindow).FindCommand);
            Commands.Add("SelectCodeLanguage", new SelectCodeLanguageCommand(this));
            Commands.Add("Filemapping", new FilemappingCommand(this));
            Commands.Add("ShowThreadFilterDialog", new ShowThreadFilterDialogCommand(this));
            Commands.Add("ShowInformationDialog", new ShowSessionInfoDialogCommand(this));
            Commands.Add("ShowExceptionsDialog", new ShowExceptionsDialogCommand(this));
            Commands.Add("MarkerClicked", new MarkerClickedCommand(this));
            Commands.Add("RangeClicked", new RangeClickedCommand(this));
            Commands.Add("GotoThread", new GotoThreadCommand(this));
        }

        /// <summary>
        /// Raising the change makes bound controls read LastKnownTraceFilesArray again, which
        /// rebuilds the whole array from the file list.
        /// </summary>
        private void AnalyzeViewModel_LastKnownFilesUpdated()
        {
            OnPropertyChanged("LastKnownTraceFilesArray");
        }

        public Dictionary<string, ICommand> Commands
        {
            get { return _Commands; }
            set
            {
                if (_Commands == value) return;
                _Commands = value;
                OnPropertyChanged("Commands");
            }
        }

        /// <summary>
        /// Built anew on each read, so the caller gets a snapshot. Layout documents whose content
        /// is not a Document are skipped. Without a docking manager the result is an empty list
        /// rather than null.
        /// </summary>
        public List<Document> AllDocuments
        {
            get
            {
                if (DockingManager != null)
                    return DockingManager.Layout.Descendents().OfType<LayoutDocument>().Select(n => n.Content).OfType<Document>().ToList();
                return new List<Document>();
            }
        }

        public List<string> DocumentHeaders
        {
            // Calls ToString on each header, so a document whose Header is null makes this throw
            // NullReferenceException.
            get { return AllDocuments.Select(n => n.Header.ToString()).ToList(); }
        }

        public Document ActiveDocument
        {
            get { return _ActiveDocument; }
            set
            {
                // set when a document is opened, shown or closed: the open documents may have changed too
                OnPropertyChanged("AllDocuments");
                if (_ActiveDocument == value) return;
                _ActiveDocument = value;
                OnPropertyChanged("ActiveDocument");
            }
        }

        public DockingManager DockingManager
        {
            get { return View._DockingManager; }
        }

        public TraceSessionInfo[] LastKnownTraceFilesArray
        {
            get
            {
                // Paths that no longer exist are dropped and the rest are ordered newest creation
                // time first. For example, a.ctb created after b.ctr comes before it. Files ending
                // in .ctb, compared case-insensitively, are read with ReadRaw; any other extension
                // goes through Read with 4096 as its second argument.
                var array = ((App) System.Windows.Application.Current).LastKnownTraceFiles.OfType<string>().Where(n=>File.Exists(n)).OrderByDescending(n=>File.GetCreationTime(n)).Select(n =>
                {
                    if (Path.GetExtension(n).Equals(".ctb", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return SessionOverviewReader.ReadRaw(n);
                    }
                    else
                    {
                        return SessionOverviewReader.Read(n,4096);
                    }
                }).ToArray();
                return array;
            }
        }
    }
}
