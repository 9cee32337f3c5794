/*
 * Supplies this app's program settings by passing the app name to the shared base settings and
 * overriding the project folder, which starts as a fixed folder under the user's Documents and
 * raises change notification when it is set.
 */
using System;
using MvvmCross.Localization;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Services;
using System.IO;

namespace PRIROLOR.EnviroNoiseApp.WPF.Services
{
    public class EnviroNoiseProgramSettings : ProgramSettings
    {
        public EnviroNoiseProgramSettings(IMvxTextProvider resxTextProvider, string appName = "Enviro Noise Partner") : base(resxTextProvider, appName)
        {
        }

        private string _projectFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Enviro Noise Partner");

        public override string ProjectFolder
        {
            get => _projectFolder;
            set => SetProperty(ref _projectFolder, value);
        }
    }
}
