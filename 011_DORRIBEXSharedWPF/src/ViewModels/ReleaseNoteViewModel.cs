/*
 * Holds one static release-notes address, shared by every instance.
 */
using DORRIBEX.Shared.Core.ViewModels;
using System;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ReleaseNoteViewModel : ViewModelBase
    {
        #region properties

        public static Uri NotesUrl { get; set; }

        #endregion
    }
}
