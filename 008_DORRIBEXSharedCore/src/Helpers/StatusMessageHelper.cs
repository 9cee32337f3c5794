/*
 * Builds a status text from a numeric status code. CalculationSupport.statusCodes splits the code
 * into keyed entries, and each key is turned into a localized text and the texts are joined with
 * newlines. The text provider is resolved once, when the class is first used. The project service
 * is resolved on every call and only decides the number placed into the '^' message.
 */
using System;
using System.Linq;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.Helpers;

public class StatusMessageHelper
{
    private static readonly IMvxTextProvider TextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

    public static string GetStatusMessage(long status)
    {
        Mvx.IoCProvider.TryResolve(out IProjectService projectService);
        // With no project service, project or setup, ISO is used as the standard.
        var currentStandard = projectService?.CurrentProject?.AppSetup == null
            ? SuppStd.ISO
            : projectService.CurrentProject.AppSetup.Standard;
        var messages = CalculationSupport.statusCodes(status);
        var res = string.Join(Environment.NewLine,
            messages.Select(p =>
            {
                // A key that is not lowercase is used as is, and a lowercase key gets "l"
                // appended, so 'A' looks up "BaStatusA" while 'a' looks up "BaStatusal".
                var text = TextProvider.GetText("", "", "BaStatus" + (!char.IsLower(p.Key) ? p.Key.ToString() : p.Key + "l"));
                // The '^' text is formatted with 8 for ISO16283, CTEISO16283 and NEN2019, and with
                // 6 for any other standard.
                if (p.Key == '^')
                    text = string.Format(text,
                        currentStandard is SuppStd.ISO16283 or SuppStd.CTEISO16283 or SuppStd.NEN2019 ? 8 : 6);
                return text;
            }));
        return res;
    }
}
