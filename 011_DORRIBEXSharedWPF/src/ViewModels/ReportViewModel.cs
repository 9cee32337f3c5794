/*
 * Drives a report preview: the address shown in a WebView2, the list of output formats, and the
 * chosen format, which is stored in the program settings. The constructor starts from about:blank,
 * builds PDF and HTML entries with localized names, and selects the one matching the stored
 * format. Choosing PDF turns on UseWordInterop, which makes GeneratePreviewFromDocument convert a
 * document to PDF; otherwise it creates an HTML preview through PreviewDocumentHelper. A changed
 * selection raises PropertyManuallyModified.
 */
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.ComponentModel;
using System.Linq;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ReportViewModel : BaseViewModel
    {
        #region nested type
        public class FormatEntry
        {
            public Format Format { get; set; }
            public string Name { get; set; }
        }
        #endregion

        #region enums
        public enum Format
        {
            PDF,
            HTML
        }
        #endregion

        #region fields
        private IProgramSettings _programsettings;
        private Uri _source;
        private string _localizableString;
        private bool _useWordInterop;
        private FormatEntry _selectedFormat;
        private WebView2 _webView;
        private bool _hideSelector;
        #endregion

        #region properties
        public Uri Source
        {
            get => _source;
            set
            {
                SetProperty(ref _source, value);
            }
        }

        public bool IsGreyedOut { get; set; } = false;

        #endregion

        #region constructors
        public ReportViewModel(IMvxTextProvider textProvider, IProgramSettings programsettings)
            : base(textProvider)
        {
            _programsettings = programsettings;

            // Only LocalizableString is re-raised here; the format names in Formats keep the text
            // they were built with.
            _programsettings.LanguageChanged += (s, e) => this.RaisePropertyChanged(() => LocalizableString);

            ClearView();
            
            Formats = new MvxObservableCollection<FormatEntry>
            {
                new FormatEntry { Format = Format.PDF, Name = textProvider.GetText("","","ReportPreviewFormatPDF")},
                new FormatEntry { Format = Format.HTML, Name = textProvider.GetText("","","ReportPreviewFormatHTML")}
            };

            // First throws InvalidOperationException if the stored ReportFormat matches no entry.
            // Assigning through the setter also sets UseWordInterop and writes the format back to
            // the settings.
            SelectedFormat = Formats.First(f => f.Format == _programsettings.ReportFormat);
        }
        #endregion constructors

        public void ClearView()
        {
            Source = new Uri("about:blank");
        }
        #region properties

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }
        public bool UseWordInterop
        {
            get => _useWordInterop;
            set
            {
                SetProperty(ref _useWordInterop, value);
            }
        }
        public FormatEntry SelectedFormat
        {
            get
            {
                return _selectedFormat;
            }
            set
            {
                // These two lines run before SetProperty, so re-selecting the same entry still
                // writes them, while only a real change raises PropertyManuallyModified. A null
                // value throws at value.Format.
                UseWordInterop = value.Format == Format.PDF;
                _programsettings.ReportFormat = value.Format;
                if (SetProperty(ref _selectedFormat, value))
                    PropertyManuallyModified?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedFormat)));
            }
        }

        /// <summary>Hides the PDF/HTML format selector of the preview.</summary>
        public bool HideSelector
        {
            get => _hideSelector;
            set => SetProperty(ref _hideSelector, value);
        }

        /// <summary>Raised when the user picks another format, so the preview is made again.</summary>
        public event SettingsViewModel.PropertyManuallyModifiedEventHandler? PropertyManuallyModified;
        public MvxObservableCollection<FormatEntry> Formats
        {
            get;
            set;
        }
        #endregion

        #region methods

        public string GeneratePreviewFromDocument(string docPath)
        {
            // Example: a null or empty docPath returns string.Empty in either mode without calling
            // the helper.
            if(UseWordInterop)
                return string.IsNullOrEmpty(docPath) ? string.Empty : PreviewDocumentHelper.ConvertDocumentToPdf(docPath);
            else
                return string.IsNullOrEmpty(docPath) ? string.Empty : PreviewDocumentHelper.CreateHTMLPreview(docPath);
        }

        public bool IsBlank
        {
            get
            {
                // Reads Source.OriginalString, so a Source set to null would throw here. A Uri
                // built from "about:blank", as ClearView does, counts as blank.
                if (Source.OriginalString == "about:blank" || string.IsNullOrWhiteSpace(Source.OriginalString))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Stored and change-notified like any other property; this class does not navigate it to
        /// Source.
        /// </summary>
        public WebView2 WebView
        {
            get => _webView;
            set => SetProperty(ref _webView, value);
        }

        #endregion
    }
}
