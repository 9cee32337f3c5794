/*
 * Specializes the shared program settings for this application: it passes an application name to
 * the base constructor and keeps its own project folder, which defaults to a subfolder of the
 * user's Documents folder.
 */
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using System;
using System.IO;
using System.Resources;
using System.Windows;
using MvvmCross.Localization;
using DORRIBEX.Shared.WPF.Enums;
using MvxProgramSettings = DORRIBEX.Shared.WPF.Services.ProgramSettings;

namespace PRIROLOR.BuildingAcoustics.WPF.Services
{
    /// <summary>
    /// Holds all the program's settings in a central place. 
    /// </summary>
    public class BaProgramSettings : MvxProgramSettings
    {
        private string _projectFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Building Acoustics Partner");

        public BaProgramSettings(IMvxTextProvider resxTextProvider, string appName = "Building Acoustics Partner") :
            base(resxTextProvider, appName)
        {
        }
        
        public override string ProjectFolder
        {
            get => _projectFolder;
            // SetProperty stores the new path and raises change notification when it differs, so
            // bindings to ProjectFolder refresh.
            set => SetProperty(ref _projectFolder, value);
        }
    }
}
