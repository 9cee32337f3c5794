/*
 * Lets a user edit a free-text note and, on close, optionally write it to a new temporary text
 * file whose path is passed to a caller-supplied SaveAction. Navigation data supplies the starting
 * note and marks it new when empty, and the Note setter filters out the localized placeholder
 * text.
 */
using System;
using System.IO;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public class EditNoteViewModelPrepareData
    {
		public string Note { get; set; } = "";
	}


    public class EditNoteViewModel : BaseViewModel<EditNoteViewModelPrepareData>
	{
		private readonly IMvxNavigationService _navigationService;
		public IMultiWebXiService WebXIService;
		private string _note;
		public Action<string> SaveAction;
		public bool IsViewModelNavigation { get; set; }

        public EditNoteViewModel(IMvxTextProvider textprovider, IMvxNavigationService navigationService, IMultiWebXiService webXIService) : base(textprovider)
        {
            _navigationService = navigationService;
            // The default does nothing, so SaveNote can call SaveAction without a null check when
            // no caller assigned one.
            SaveAction = s => { };
            WebXIService = webXIService;
        }

        public override void Prepare(EditNoteViewModelPrepareData parameter)
        {
            if (parameter != null)
            {
                IsViewModelNavigation = true;
                Note = parameter.Note;
                NewNote = string.IsNullOrEmpty(parameter.Note);
            }
        }

        public override void Prepare()
        {
            Prepare(new EditNoteViewModelPrepareData { Note = string.Empty });
        }

		public bool NewNote { get; set; }

		public string Note
		{
			get { return _note; }
			set
			{
				// A value equal to the localized AddNote placeholder is dropped and the previous
				// note is kept; null still passes through to SetProperty.
				if (value != null && value.Equals(TextProvider.GetText("Setting", "Info", "AddNote"))) return;
				SetProperty(ref _note, value);
			}
		}
		
		public void CloseIt(bool save = false)
		{
			// The note is saved before Close, so the file exists and SaveAction has run by the
			// time the view model is closed.
			if (save)
				SaveNote();

			_navigationService.Close(this);
		}
		
		private void SaveNote()
		{
		    var dir = Path.GetTempPath();
		    var storageDir = Path.Combine(dir);
            if (!Directory.Exists(storageDir))
		        Directory.CreateDirectory(storageDir);

		    // A new GUID on each save gives every save its own file, so earlier files are not
		    // overwritten.
		    var fileName = Path.Combine(storageDir, Guid.NewGuid() + ".txt");
			File.WriteAllText(fileName,_note);
			SaveAction(fileName);
		}
	}
}
