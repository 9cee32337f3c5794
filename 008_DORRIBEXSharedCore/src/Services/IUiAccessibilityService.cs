using System;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IUiAccessibilityService
    {
        /// <summary>
        /// OnAccessibilityChanged carries the new value of IsDorribexUiAccessible.
        /// </summary>
        bool IsDorribexUiAccessible { get; }
        event EventHandler<bool> OnAccessibilityChanged;
    }
}
