/*
 * Builds a dialog's list of crashed projects from a list of project file paths. For each path, the
 * folder holding the file is measured; folders above 2 units keep a ProjectContext row with the
 * file's last write time, while smaller folders are deleted on the spot. Rows are sorted newest
 * first and the column headers are localized. Whoever sets SelectedItemsList drives OpenEnabled
 * and DeleteEnabled. Open and double-click set ProjectToRecover and DialogResult true; delete
 * removes whole folders and sets DialogResult false once no rows remain.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Windows.Input;
using System.Collections;
using System.Collections.Generic;

using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;

using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class HandleCrashedProjectsViewModel : BaseViewModel
    {
        private string _localizableString;
        public string LocalizableString
        {
            get { return _localizableString; }
            set { this.SetProperty<string>(ref _localizableString, value); }
        }
        private string _title;
        public string Title
        {
            get { return _title; }
            set { this.SetProperty<string>(ref _title, value); }
        }
        private string _nameHeader;
        public string NameHeader
        {
            get { return _nameHeader; }
            set { this.SetProperty<string>(ref _nameHeader, value); }
        }
        private string _sizeHeader;
        public string SizeHeader
        {
            get { return _sizeHeader; }
            set { this.SetProperty<string>(ref _sizeHeader, value); }
        }
        private string _dateHeader;
        public string DateHeader
        {
            get { return _dateHeader; }
            set { this.SetProperty<string>(ref _dateHeader, value); }
        }
        private MvxObservableCollection<ProjectContext> _projects;
        public MvxObservableCollection<ProjectContext> Projects
        {
            get { return _projects; }
            set { this.SetProperty<MvxObservableCollection<ProjectContext>>(ref _projects, value); }
        }

        /// <summary>
        /// Recursively sums the byte lengths of every file under d, nested folders included. For
        /// example, a 1500-byte file plus a subfolder holding a 2000-byte file gives 3500. Errors
        /// from GetFiles or GetDirectories are not caught here and reach the caller.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            long Size = 0;
            // Add file sizes.
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                Size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                Size += DirSize(di);
            }
            return Size;
        }

        /// <summary>
        /// Counts only the rows kept after small folders were deleted, not every path passed in.
        /// </summary>
        public int NumberOfCrashedProjects { get; private set; }

        public HandleCrashedProjectsViewModel(IMvxTextProvider textProvider, List<string> projects) : base(textProvider)
        {
            var someProjects = new List<ProjectContext>();

            foreach (var p in projects)
            {
                DateTime dt = File.GetLastWriteTime(p);
                // Integer division truncates, so a folder of 2999 bytes gives 2 and is deleted,
                // while 3000 bytes gives 3 and is kept. The same value is shown as the row's size.
                long fileSize = DirSize(new DirectoryInfo(Path.GetDirectoryName(p))) / 1000;
                if (fileSize > 2)
                {
                    var xmlDoc = LoadXMLFile(p);
                    // Takes the first SettingsParameter's Value text as the display name. It is
                    // null when the file failed to load or the node is absent, so Name may be
                    // null.
                    string txt = xmlDoc?.SelectSingleNode("ArrayOfSettingsParameter/SettingsParameter/Value")?.InnerText;
                    someProjects.Add(new ProjectContext(this)
                    {
                        Path = p,
                        Name = txt,
                        Date = dt,
                        Size = fileSize
                    });
                }
                else
                {
                    // The whole folder is removed recursively, and any failure is ignored, so that
                    // path is simply left out of the list.
                    try
                    {
                        Directory.Delete(Path.GetDirectoryName(p),true);
                    }
                    catch
                    {

                    }
                }
            }

            // Newest last write time comes first, so index 0 is the most recent project.
            someProjects = someProjects.OrderByDescending(p => p.Date).ToList();


            Projects = new MvxObservableCollection<ProjectContext>();
            Projects.AddRange(someProjects);

            // Set even when Projects is empty.
            SelectedIndex = 0;
            
            Localize();

            NumberOfCrashedProjects = Projects.Count;


        }


        /// <summary>
        /// Returns null on any read or parse error instead of throwing. The finally block closes
        /// the reader on both the success and the failure path.
        /// </summary>
        private XmlDocument LoadXMLFile(string file)
        {
            XmlReader reader = null;
            try
            {
                reader = XmlReader.Create(file);

                var doc = new XmlDocument();
                doc.Load(reader);

                return doc;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                reader?.Close();
            }
            
        }

        /// <summary>
        /// Keys are looked up with empty namespace and type names. Without a TextProvider the title
        /// and headers stay null.
        /// </summary>
        private void Localize()
        {
            if (TextProvider != null)
            {
                this.Title = TextProvider.GetText("", "", "HandleCrashedProjectsTitle");
                this.NameHeader = TextProvider.GetText("", "", "Name");
                this.SizeHeader = TextProvider.GetText("", "", "SizeInKB");
                this.DateHeader = TextProvider.GetText("", "", "Date");
            }
        }

        private bool? _dialogResult;
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set { this.SetProperty<bool?>(ref _dialogResult, value); }
        }

        private ICommand _clickOpenCommand;
        public ICommand ClickOpenCommand
        {
            get
            {
                // Created once on first access and cached. With no SelectedItem, ProjectToRecover
                // becomes null but DialogResult is still set to true.
                return _clickOpenCommand ?? (_clickOpenCommand = new CommandHandler(() =>
                {
                    
                    this.ProjectToRecover = SelectedItem?.Path;
                    DialogResult = true;
                    
            }, true
                ));
            }
        }
        
        private ICommand _mouseDoubleClickCommand;

        public ICommand MouseDoubleClickCommand
        {
            get
            {
                return _mouseDoubleClickCommand ?? (_mouseDoubleClickCommand = new MvxCommand<Object>((e) =>
                {
                    // Acts only when exactly one row is selected. A null selection list compares
                    // as false.
                    if(SelectedItemsList?.Count == 1)
                    {
                        this.ProjectToRecover = SelectedItem?.Path;
                        DialogResult = true;
                    }
                }));
            }
        }

        private ICommand _clickDeleteCommand;
        public ICommand ClickDeleteCommand
        {
            get
            {
                return _clickDeleteCommand ?? (_clickDeleteCommand = new CommandHandler(() =>
                {
                    try
                    {
                        // Each pass removes the first selected entry from Projects. This code
                        // never removes items from SelectedItemsList directly, so the loop ends
                        // only if that list shrinks as rows leave Projects.
                        while(SelectedItemsList.Count > 0)
                        {
                            ProjectContext p = SelectedItemsList[0] as ProjectContext;
                            string path = p.Path;
                            // Deletes the entire directory that holds the project file, not just
                            // the file.
                            if (Directory.Exists(Path.GetDirectoryName(path)))
                                Directory.Delete(Path.GetDirectoryName(path), true);
                            Projects.Remove(p);
                        }
                        

                        // An emptied list closes the dialog with false. Otherwise the first row is
                        // reselected. Any exception is swallowed, so folders deleted before the
                        // failure stay deleted.
                        if (Projects.Count == 0)
                            DialogResult = false;
                        else SelectedIndex = 0;
                        
                    }
                    catch { }

                }, true
                ));
            }
        }

        /// <summary>
        /// Null until an open or double-click command runs.
        /// </summary>
        public string ProjectToRecover { get; private set; }

        private int _selectedIndex;
        public int SelectedIndex
        {
            get { return _selectedIndex;  }
            set {
                SetProperty<int>(ref _selectedIndex, value);
            }
        }

        private ProjectContext _selectedItem;
        public ProjectContext SelectedItem
        {
            get { return _selectedItem; }
            set {
                SetProperty<ProjectContext>(ref _selectedItem, value);
            }
        }

        private IList _selectedItemsList;
        public IList SelectedItemsList
        {
            get { return _selectedItemsList; }
            // A null list disables both buttons. Open needs exactly one selected row and delete
            // needs at least one.
            set {
                SetProperty<IList>(ref _selectedItemsList, value);
                OpenEnabled = _selectedItemsList?.Count == 1;
                DeleteEnabled = _selectedItemsList?.Count > 0;
            }
        }
        private bool _deleteEnabled;
        public bool DeleteEnabled
        {
            get { return _deleteEnabled; }
            set {
                SetProperty<bool>(ref _deleteEnabled, value);                         
            }
        }
        private bool _openEnabled;
        public bool OpenEnabled
        {
            get { return _openEnabled; }
            set {
                SetProperty<bool>(ref _openEnabled, value);
            }
        }
    }
}
