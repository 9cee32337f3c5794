/*
 * A base view model for screens that pick one FFTParameter from a list. Subclasses fill
 * ItemsSource by overriding LocalizeTableElements and handle a choice by overriding
 * UpdateParameter. ParameterChosenCommand routes the tapped item into UpdateParameter.
 */
using System;
using System.Reactive.Linq;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels;

public class FFTSelectorViewModel : BaseViewModel
{
	public readonly IMultiWebXiService WebXIService;
	protected readonly IFFTService FftService;
	private MvxCommand<FFTParameter> _parameterChosenCommand;
	private string _description;
	private FFTParameter _selectedParameter;

	/// <summary>
	/// The command is created on first access and then reused, so bindings get the same instance
	/// every time.
	/// </summary>
	public IMvxCommand<FFTParameter> ParameterChosenCommand =>
		_parameterChosenCommand ??= new MvxCommand<FFTParameter>(UpdateParameter);

	public String Description
	{
		get => _description;
		set => SetProperty(ref _description, value);
	}

	public FFTParameter SelectedParameter
	{
		get => _selectedParameter;
		set => SetProperty(ref _selectedParameter, value);
	}

	public MvxObservableCollection<FFTParameter> ItemsSource { get; } =
		new MvxObservableCollection<FFTParameter>();

	public FFTSelectorViewModel(IMvxTextProvider textProvider, IFFTService fftService, IMultiWebXiService webXIService) : base(textProvider)
	{
		FftService = fftService;
		WebXIService = webXIService;
	}

	/// <summary>
	/// Overrides should call this first, because it clears the list before they add items;
	/// otherwise repeated calls would duplicate entries.
	/// </summary>
	protected virtual void LocalizeTableElements()
	{
		ItemsSource.Clear();
	}

	/// <summary>
	/// Overrides should call this last, because it closes this view model through the navigation
	/// service.
	/// </summary>
	protected virtual void UpdateParameter(FFTParameter parameter)
	{
		Mvx.IoCProvider.Resolve<IMvxNavigationService>().Close(this);
	}
}
