/*
 * Shows help, either in general or for one HelpIdEnums topic.
 */
using DORRIBEX.Shared.WPF.Enums;

namespace DORRIBEX.Shared.WPF.Services
{
    public interface IHelpService
    {
        void ShowHelp();
        void ShowHelp(HelpIdEnums topic);
    }
}
