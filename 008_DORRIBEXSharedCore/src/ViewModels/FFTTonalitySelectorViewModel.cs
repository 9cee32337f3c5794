/*
 * A picker for the tone assessment standard. It lists five standards by localized label and marks
 * the one stored under "ToneAssessmentStandardFFT". On a choice it stores the matching standard,
 * reruns tone analysis and closes. Labels and standards are mapped both ways through the same text
 * provider, so labels must be distinct for GetStandard to round-trip.
 */
using System.Collections.Generic;
using System.Linq;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels;

public class FFTTonalitySelectorViewModel : FFTSelectorViewModel
{
	private readonly ISettings _settings;

	public FFTTonalitySelectorViewModel(IMvxTextProvider textProvider, ISettings settings, IFFTService fftService, IMultiWebXiService webxi) : base(textProvider, fftService, webxi)
	{
		_settings = settings;
		Name = GetText("Tonality");
		LocalizeTableElements();
		SelectedParameter =
			ItemsSource.FirstOrDefault(x => x.Parameter == _settings.GetValue("ToneAssessmentStandardFFT", FFTPostWeights.A).ToString());
	}

	protected override void LocalizeTableElements()
	{
		base.LocalizeTableElements();
		// When nothing is stored, ISOFFT is treated as the current standard.
		var parameter = _settings.GetValue("ToneAssessmentStandardFFT", ToneAssesmentStandards.ISOFFT);
		ItemsSource.AddRange(new List<FFTParameter>
		{
			new FFTParameter(GetLocalizedText(ToneAssesmentStandards.ISOFFT),
				parameter == ToneAssesmentStandards.ISOFFT, false),
			new FFTParameter(GetLocalizedText(ToneAssesmentStandards.DINFFT),
				parameter == ToneAssesmentStandards.DINFFT, false),
			new FFTParameter(GetLocalizedText(ToneAssesmentStandards.DINB2FFT),
				parameter == ToneAssesmentStandards.DINB2FFT, false),
			new FFTParameter(GetLocalizedText(ToneAssesmentStandards.ISO1996FFT),
				parameter == ToneAssesmentStandards.ISO1996FFT, false),
			new FFTParameter(GetLocalizedText(ToneAssesmentStandards.DenmarkFFT), parameter == ToneAssesmentStandards.DenmarkFFT, false)
		});

		Description =
			GetText("ToneAssessmentSettingsStandardDescription");
	}

	/// <summary>
	/// The setting is saved before tone analysis is triggered, and the base call closing the view
	/// comes last.
	/// </summary>
	protected override void UpdateParameter(FFTParameter parameter)
	{
		_settings.AddOrUpdateValue("ToneAssessmentStandardFFT", GetStandard(parameter.Parameter));
		FftService.DoToneAnalysis();
		base.UpdateParameter(parameter);
	}

	/// <summary>
	/// A reverse lookup by comparing localized labels. Any label that matches none of the first
	/// four falls through to DenmarkFFT.
	/// </summary>
	private ToneAssesmentStandards GetStandard(string name)
	{
		if (name == GetLocalizedText(ToneAssesmentStandards.DINFFT))
			return ToneAssesmentStandards.DINFFT;
		if (name == GetLocalizedText(ToneAssesmentStandards.DINB2FFT))
			return ToneAssesmentStandards.DINB2FFT;
		if (name == GetLocalizedText(ToneAssesmentStandards.ISOFFT))
			return ToneAssesmentStandards.ISOFFT;
		if (name == GetLocalizedText(ToneAssesmentStandards.ISO1996FFT))
			return ToneAssesmentStandards.ISO1996FFT;
		return ToneAssesmentStandards.DenmarkFFT;
	}
	private string GetLocalizedText(ToneAssesmentStandards toneAssesmentStandard) => GetLocalizedText(TextProvider,toneAssesmentStandard);
	/// <summary>
	/// A static method, so other code can label a standard without an instance. Enum values without
	/// a case come back as the enum name.
	/// </summary>
	public static string GetLocalizedText(IMvxTextProvider textProvider, ToneAssesmentStandards toneAssesmentStandard)
	{
		switch (toneAssesmentStandard)
		{
			case ToneAssesmentStandards.DINFFT:
				return textProvider.GetText("","","ToneAssessmentSettingsStandardDINFFT");
			case ToneAssesmentStandards.DINB2FFT:
				return textProvider.GetText("","","ToneAssessmentSettingsStandardDINB2FFT");
			case ToneAssesmentStandards.ISOFFT:
				return textProvider.GetText("","","ToneAssessmentSettingsStandardISOFFT");
			case ToneAssesmentStandards.ISO1996FFT:
				return textProvider.GetText("","","ToneAssessmentSettingsStandardISO1996FFT");
			case ToneAssesmentStandards.DenmarkFFT:
				return textProvider.GetText("","","ToneAssessmentSettingsStandardDenmark");
			default:
				return toneAssesmentStandard.ToString();
		}
	}
}
