/*
 * The help screen: it sets its title from the "Help" text and exposes the WebXi service to its
 * view.
 */
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels;

public sealed class HelpViewModel : BaseViewModel
{
	public IMultiWebXiService WebXIService { get; }

	public HelpViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXIService) : base(textProvider)
	{
		Name = this["Help"];
		WebXIService = webXIService;
	}
}
