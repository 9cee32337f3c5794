/*
 * Keeps an observable list of note entries for the annotation side bar, rebuilt from the note
 * metadata of every selected measurement plus the unattached note files that exist on disk. The
 * list is rebuilt when the measurement selection changes, when the unattached collection changes
 * in an active project, and when annotations are added. Each entry's PropertyChanged is hooked, so
 * an edit to its text marks it changed and the project dirty, and the text is written back as
 * UTF-8 when editing ends or a save message arrives. List selection is passed on through
 * AnnotationSelected and AnnotationDeselected, with selections reported only while the panel is
 * expanded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using DevExpress.Mvvm.Native;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using static System.IO.Path;
using static System.IO.File;
using static System.Guid;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class NotesViewModel : BaseAnnotationSideBarViewModel
{
    private readonly IHelpService _helpService;
    private readonly IMvxTextProvider _textProvider;
    private readonly IUnattachedAnnotationService _unattachedAnnotationService;
    private MvxCommand<object> _selectionChangedCommand;

    private const string ResourceSource = "MarkupResources.SharedViewsMarkupResources:";
    private const string ResourceCulture = "DORRIBEX.Shared.WPF/SideBarAnnotationExtender.xml";

    /// <summary>
    /// True when the list has entries or the panel is collapsed, so a collapsed panel counts as
    /// having notes and CreateNote does nothing until it is expanded and the list is empty.
    /// </summary>
    public bool AnyNotes => (Notes is { Count: not 0 }) || !IsExpanded;
    public ICommand SelectionChangedCommand =>
        _selectionChangedCommand ?? (_selectionChangedCommand = new MvxCommand<object>(SelectionChanged));

    public NotesViewModel(IProjectService projectService,
                          IProgramSettings programSettings,
                          ICopyPasteService copyPasteService,
                          IMvxMessenger mvxMessenger,
                          ISaveAndLoad saveAndLoad,
                          IHelpService helpService,
                          IMvxTextProvider textProvider,
                          IUnattachedAnnotationService unattachedAnnotationService,
                          IPlotService plotService)
        : base(programSettings, copyPasteService, mvxMessenger, saveAndLoad, projectService, plotService, unattachedAnnotationService)
    {
        // Subscriptions are made once here; the unattached-annotation handler is only attached
        // when that service was supplied.
        ProjectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;
        MessengerService?.Subscribe<SaveMessage>(OnSaveMessage);
        _helpService = helpService;
        _textProvider = textProvider;
        _unattachedAnnotationService = unattachedAnnotationService;
        if (_unattachedAnnotationService != null)
        {
            _unattachedAnnotationService.CollectionChanged += UnattachedAnnotationServiceCollectionChanged;
        }
    }

    private void UnattachedAnnotationServiceCollectionChanged(object sender, EventArgs e)
    {
        // Reloads only while a current project exists and is active, and runs the reload through
        // InvokeOnMainThread so the bound collection changes on the main thread.
        if ((ProjectService.CurrentProject != null) && ProjectService.CurrentProject.Active)
        {
            InvokeOnMainThread(() => ReloadAnnotations(sender, e));
        }
    }

    protected override void ShowAnnotationChanged(ShowAnnotationMessage message)
    {
        base.ShowAnnotationChanged(message);

        // The message carries an annotation type and file path; only notes are handled. The entry
        // whose path equals the file becomes selected and all others are deselected.
        var (type, file) = message.Annotation;
        if (type != AnnotationType.Note)
        {
            return;
        }

        Notes.ToList().ForEach(x => { x.IsSelected = x!.FilePath.Equals(file); });
        RaisePropertyChanged(nameof(AnyNotes));

        // Expanding runs the setter below, which reports the newly selected entry through
        // AnnotationSelected.
        IsExpanded = true;
    }

    public override bool IsExpanded
    {
        get => base.IsExpanded;
        set
        {
            base.IsExpanded = value;
            // Every selected entry is reported as selected when the panel expands and as
            // deselected when it collapses.
            Notes.Where(c => c.IsSelected == true)
                 .ForEach(c =>
                     {
                         if(value)
                             AnnotationSelected(c.FilePath);
                         else
                             AnnotationDeselected(c.FilePath);
                     });
            RaisePropertyChanged(nameof(AnyNotes));
        }
    }

    public ObservableCollection<NoteListEntry> Notes { get; } = [];

    protected virtual void ProjectService_SelectedMeasurementsChanged(object? sender, EventArgs e)
    {
        ReloadAnnotations(sender,e);
    }

    private void OnSaveMessage(SaveMessage message)
    {
        // Writes out each entry that still has unsaved text when a save is requested.
        foreach (var note in Notes.Where(p => p.HasChanged))
        {
            SaveUpdatedNote(note);
        }
    }

    protected override void AddedAnnotations(object sender, AnnotationType e)
    {
        // Any added annotation, whatever its type, causes a full rebuild of the list.
        ReloadAnnotations(sender,null);
    }

    protected override void RemovedAnnotations(object sender, (AnnotationType type, string file) e)
    {
        base.RemovedAnnotations(sender, e);
        if (e.type != AnnotationType.Note)
        {
            return;
        }

        // Looks the entry up by file path; the removal itself is queued onto the main thread.
        var note = Notes.FirstOrDefault(n => n.FilePath == e.file);
        InvokeOnMainThread(() => { Notes.Remove(note); });
        RaisePropertyChanged(nameof(AnyNotes));
    }

    protected override void VisualizeAnnotationCutted(object? sender, object? e)
    {
        // All entries are first cleared of the cut mark, so a non-list argument leaves nothing
        // marked.
        foreach (var item in Notes)
            item.IsCut = false;

        if (e is not IList items)
            return;

        foreach (var item in items)
            if (item is NoteListEntry note)
                note.IsCut = true;
    }

    protected override void ReloadAnnotations(object? sender, EventArgs? e)
    {
        base.ReloadAnnotations(sender, e);

        // A snapshot of the selection, so enumeration does not depend on the live source.
        var measurements = ProjectService.SelectedMeasurements.ToList();

        // Selected paths are captured before the list is cleared so the selection can be restored
        // by path after the rebuild.
        var previouslySelectedPaths = Notes.Where(x => x.IsSelected)
                                           .Select(x => x.FilePath)
                                           .ToHashSet();

        // Handlers are removed before clearing so discarded entries no longer trigger saves or
        // mark the project dirty.
        Notes.ForEach(x => x.PropertyChanged -= OnPropertyChanged);

        Notes.Clear();

        var additionalInformation = string.Empty;
        foreach (var measurement in measurements)
        {
            var measurementAbbreviation = _textProvider.GetText(ResourceSource, ResourceCulture, "MeasurementAbbreviation");
            // The label is the abbreviation text followed by the measurement number padded to two
            // digits, e.g. number 7 gives the abbreviation plus "07".
            additionalInformation = $"{measurementAbbreviation}{measurement.MeasurementNumber:00}";
            // ProfileTime is left as DateTime.MinValue when it equals the creation time. The text
            // is read with ReadAllText, so each attached file must exist; unattached files are
            // filtered by File.Exists below.
            measurement.AnnotationsMetadata.Where(x => x.Type == AnnotationType.Note)
                       .Select(x => new NoteListEntry
                       {
                           CreationDate = x.Time,
                           ProfileTime = (x.Time != x.ProfileTime) ? x.ProfileTime : DateTime.MinValue,
                           Note = ReadAllText(x.File),
                           FilePath = x.File,
                           AdditionalInformation = additionalInformation,
                       })
                       .ToList()
                       .ForEach(x =>
                           {
                               x.PropertyChanged += OnPropertyChanged;
                               Notes.Add(x);
                           });
        }

        // Add Unattached Annotations
        additionalInformation = _textProvider.GetText(ResourceSource, ResourceCulture, "Unattached") ?? "";
        var annotations = _unattachedAnnotationService.UnattachedAnnotationCollection
                                                      .Where(x => (x.Type == AnnotationType.Note) && File.Exists(x.File));
        annotations.Select(x => new NoteListEntry
             {
                 CreationDate = x.Time,
                 ProfileTime = (x.Time != x.ProfileTime) ? x.ProfileTime : DateTime.MinValue,
                 Note = ReadAllText(x.File),
                 FilePath = x.File,
                 AdditionalInformation = additionalInformation,
             })
             .ToList()
             .ForEach(x =>
                 {
                     x.PropertyChanged += OnPropertyChanged;
                     Notes.Add(x);
                 });

        // Previous selections are restored and reported only while expanded; when collapsed they
        // are dropped.
        if(IsExpanded)
        {
            foreach (var note in Notes.Where(x => previouslySelectedPaths.Contains(x.FilePath)))
            {
                note.IsSelected = true;
                AnnotationSelected(note.FilePath);
            }
        }

        RaisePropertyChanged(nameof(AnyNotes));
    }

    protected virtual void OnPropertyChanged(object? sender, PropertyChangedEventArgs? e)
    {
        if (sender is not NoteListEntry note)
            return;

        // A change to the note text marks the entry changed; any other property change on a
        // changed entry that is no longer editing saves it, so leaving edit mode writes the file.
        if (e?.PropertyName == nameof(note.Note))
        {
            note.HasChanged = true;
            if(ProjectService?.CurrentProject!=null)
                ProjectService.CurrentProject.IsDirty = true;
        }
        else if (note is { IsEditing: false, HasChanged: true })
        {
            SaveUpdatedNote(note);
        }
    }

    private void SaveUpdatedNote(NoteListEntry note)
    {
        // HasChanged is cleared first, so if the following setters raise PropertyChanged,
        // OnPropertyChanged sees no pending change and does not save again.
        note.HasChanged = false;
        note.IsReadonly = true;
        SaveAndLoadService.UpdateFile(note.FilePath, Encoding.UTF8.GetBytes(note.Note));
    }

    protected override void DeleteAnnotation(object sender)
    {
        // Accepts a single entry or a list of selected items; non-entry items in a list and any
        // other sender are ignored.
        if (sender is NoteListEntry note)
            DeleteAnnotation(note.FilePath);
        else if (sender is IList items)
        {
            var annotations = new List<NoteListEntry>();
            foreach (var item in items)
                if (item is NoteListEntry entry)
                    annotations.Add(entry);
            DeleteAnnotations(annotations.Select(p => p.FilePath).ToArray());
        }
            
    }

    protected override void ResetAnnotationTime(object sender)
    {
        // Same dispatch as DeleteAnnotation: one entry or the entries found in a list.
        if (sender is NoteListEntry note)
            ResetAnnotationTime(note.FilePath);
        else if (sender is IList items)
        {
            var annotations = new List<NoteListEntry>();
            foreach (var item in items)
                if (item is NoteListEntry entry)
                    annotations.Add(entry);
            ResetAnnotationsTime(annotations.Select(p => p.FilePath).ToArray());
        }
    }

    private void SelectionChanged(object items)
    {
        // The argument is the view's list of selected items; anything else is ignored.
        if (items is not IList itemsArray)
            return;
        foreach (var item in itemsArray)
        {
            if (item is not NoteListEntry note)
                continue;
            if (Notes.Contains(note))
            {
                // Marks entries present in the list and reports them as selected only while
                // expanded.
                if (IsExpanded)
                    AnnotationSelected(note.FilePath);
                Notes.FirstOrDefault(c => c.FilePath == note.FilePath).IsSelected = true;
            }
        }

        // Iterates over a copy. Every entry missing from the selection is reported as deselected,
        // even while collapsed.
        foreach (var note in Notes.ToList())
        {
            if (!itemsArray.Contains(note))
            {
                AnnotationDeselected(note.FilePath);
                Notes.FirstOrDefault(c => c.FilePath == note.FilePath).IsSelected = false;
            }
        }

        RaisePropertyChanged(nameof(Notes));
    }

    private ICommand _clickHelpCommand;

    public ICommand ClickHelpCommand =>
        _clickHelpCommand ??= new MvxCommand(() => { _helpService.ShowHelp(HelpIdEnums.ENP_notes_attached); });

    private MvxCommand _createNoteCommand;
    public ICommand CreateNoteCommand => _createNoteCommand ??= new MvxCommand(CreateNote);

    protected virtual void CreateNote()
    {
        // Runs only when the panel is expanded, the list is empty and a measurement is selected.
        if(AnyNotes)
            return;
        var measurement = ProjectService.SelectedMeasurements.FirstOrDefault();
        if (measurement == null)
            return;
        var tempPath = GetTempPath();
        // Combine with a single argument returns the temp path itself.
        var directoryPath = Combine(tempPath);
        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);
        // A new GUID gives the empty text file a unique name.
        var filePath = Combine(directoryPath, $"{NewGuid()}.txt");
        WriteAllText(filePath, "");
        // The file is attached at the first selected measurement's start time.
        CopyPasteService.PasteAnnotationsToMeasurement(filePath, measurement.StartDateTimeOffset.DateTime);
        ReloadAnnotations(null,null);
        // The list was empty beforehand, so the first entry after the reload is taken as the new
        // note and opened for editing.
        var note = Notes.FirstOrDefault();
        if (note != null)
        {
            note.IsReadonly = false;
            note.IsEditing = true;
        }
    }
}
