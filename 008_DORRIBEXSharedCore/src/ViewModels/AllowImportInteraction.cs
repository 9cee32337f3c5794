/*
 * Defines a plain data holder whose only state is one settable string.
 */
namespace DORRIBEX.Shared.Core.ViewModels
{
    public class AllowImportInteraction
    {

        public string Text { get; set; }
    }
}
