/*
 * Holds debug text that can be written, read and cleared, with a TextChanged event.
 */
using System;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IDebugService
    {
        string GetDebugText();
        void ClearText();
        event EventHandler<string> TextChanged;
        void WriteLine(string value);
    }
}
