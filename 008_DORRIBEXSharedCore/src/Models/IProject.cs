using DORRIBEX.Shared.Core.Models.Settings;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using Newtonsoft.Json;
using PRIROLOR.Platform.Communication.WebXi;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using MvvmCross;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System.Text.Json;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System.Text.Json.Serialization;
using static DORRIBEX.Shared.Core.Models.Measurement;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// A project holds measurements, markers, calculations and assessments and raises property
    /// changes.
    /// </summary>
    public interface IProject : INotifyPropertyChanged, IHasAnnotations
    {
        Exception UnexpectedException { get; }

        Guid Id { get; set; }

        /// <summary>
        /// Observable so that the UI follows measurements being added or removed.
        /// </summary>
        MvxObservableCollection<Measurement> Measurements { get; }

        ObservableCollection<string> HiddenTableParameters { get; }
        ObservableCollection<AnnotationType> HiddenMapAnnotations { get; }

        Measurement CurrentMeasurement { get; set; }
        string Name { get; set; }
        string AppliedTemplate { get; set; }
        bool Active { get; set; }
        string SettingsFile { get; set; }
        /// <summary>
        /// Set when there are changes that have not been saved.
        /// </summary>
        bool IsDirty { get; set; }
        bool IsDummy { get; set; }
        bool IsMultiInstrumentProject { get; set; }
        /// <summary>
        /// Save persists the project and Load returns its settings parameters.
        /// </summary>
        void Save();
        List<SettingsParameter> Load();

        bool ProjectVersionIsUnknown { get; }
        bool Loaded { get; set; }
        bool Loading { get; set; }

        /// <summary>
        /// duration is optional and null when not given.
        /// </summary>
        void AddAnnotation(string path, AnnotationType type, TimeSpan? duration = null);

        string GetSlmPath();
        string NodeOnSlm { get; set; }

        List<Measurement> ChangedMeasurements { get; set; }
        ObservableCollection<MeasurementMetadata> MeasurementsMetadata { get; }
        /// <summary>
        /// An empty setupModePath is the default argument.
        /// </summary>
        void UpdateMeasurementsMetadata(int measNumber, DateTime creationTime, string setupModePath = "");
        void SaveMetaData();
        void SaveMultiProjectData(ProjectMetadata multiProject);
        DateTime CreationTime { get; set; }

        // Markers
        void AddMarkerSettings(List<Marker> markerSetup);
        /// <summary>
        /// Returns the marker setup of the project.
        /// </summary>
        List<Marker> ReadMarkerSettings();
        string SetupLocation { get; set; }
        bool ShowMarkerEvolutions { get; set; }
        bool ShowTotalMinusExcludeEvolutions { get; set; }
        bool ShowCompressedArea { get; set; }

        bool Compressing { get; set; }
        bool Cancelling { get; set; }
        List<PostProcessingParameter> ReadPostProcessingParametersSettings();

        void AddPostProcessingParametersSettings(List<PostProcessingParameter> postProcessingSetup);
        /// <summary>
        /// One overload takes a parameter list and the other a template string.
        /// </summary>
        void AddPostProcessingParametersSettings(string postProcessingSetupTemplate);

        int Version { get; }

        /// <summary>
        /// Whether property-changed notifications are raised.
        /// </summary>
        bool DoRaiseProperties { get; set; }

        // Project image
        string OriginalProjectImage { get; set; }
        string ThumbnailProjectImage { get; set; }

        List<SettingsParameter> MarkerSettings { get; }


        /// <summary>
        /// Calculations and assessments each have an observable list with a selected item.
        /// </summary>
        MvxObservableCollection<Calculation> Calculations { get; }
        Calculation SelectedCalculation { get; set; }

        /// <summary>
        /// Calculations and assessments are also exposed as strings.
        /// </summary>
        string CalculationsString { get; }

        bool ResidualSettingsCorrectForResidual { get; set; }

        bool ShowFastData { get; set; }

        MvxObservableCollection<Assessment> Assessments { get; }
        Assessment SelectedAssessment { get; set; }

        string AssessmentsString { get; }

        bool CalculateBackgroundSound { get; set; }

        /// <summary>
        /// Holds a calculation while it is still being created.
        /// </summary>
        Calculation CalculationBeingCreated { get; set; }
    }
}
