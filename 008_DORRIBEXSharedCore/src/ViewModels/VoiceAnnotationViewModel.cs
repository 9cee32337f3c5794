/*
 * Presents one voice annotation as a list cell, exposing its name, its formatted time text and its
 * duration from the annotation model. Each cell also creates its own sound player, which uses the
 * shared audio player service and takes the annotation's file as its data source, so each row
 * plays its own file.
 */
using System;

namespace DORRIBEX.Shared.Core.ViewModels
{
    using DORRIBEX.Shared.Core.Models;
    using DORRIBEX.Shared.Core.Services;
    using MvvmCross.Localization;
    using DORRIBEX.Shared.Core.Services.WebXi;

    public class VoiceAnnotationViewModel : AnnotationCellViewModel
    {
        public SoundPlayerViewModel SoundPlayerModel { get; }

        public override string Name => Model.AnnotationName;

        public string NameDuration => Model.FormatTimeString;

        public TimeSpan Duration => Model.Duration;

        public VoiceAnnotationViewModel(
            Annotation model,
            IAudioPlayerService audioPlayerService,
            IMultiWebXiService webxiService,
            IUiAccessibilityService uiAccessibilityService,
            IMvxTextProvider textProvider)
            : base(model, webxiService, uiAccessibilityService, textProvider)
        {
            SoundPlayerModel = new SoundPlayerViewModel(audioPlayerService)
            {
                DataSource = Model.File
            };
        }
    }
}
