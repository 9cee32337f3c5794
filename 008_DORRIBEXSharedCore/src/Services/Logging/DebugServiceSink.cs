/*
 * Serilog sink that turns each event into one text line such as "[14:03:07 Warning] message",
 * appends the exception's full text on a new line when present, and writes it with
 * IDebugService.WriteLine.
 */
using System;
using Serilog.Core;
using Serilog.Events;

namespace DORRIBEX.Shared.Core.Services.Logging;

/// <summary>
/// Serilog sink that routes log events to the application's IDebugService
/// </summary>
public sealed class DebugServiceSink : ILogEventSink
{
    private readonly IFormatProvider? _formatProvider;
    private readonly IDebugService _debugService;

    public DebugServiceSink(IDebugService debugService, IFormatProvider? formatProvider = null)
    {
        _debugService = debugService;
        _formatProvider = formatProvider;
    }

    public void Emit(LogEvent logEvent)
    {
        // Any failure while rendering or writing is swallowed, so a broken debug output never
        // throws back into the Serilog pipeline.
        try
        {
            var message = logEvent.RenderMessage(_formatProvider);
            var formattedMessage = $"[{logEvent.Timestamp:HH:mm:ss} {logEvent.Level}] {message}";
            
            if (logEvent.Exception != null)
            {
                formattedMessage += Environment.NewLine + logEvent.Exception.ToString();
            }
            
            _debugService.WriteLine(formattedMessage);
        }
        catch
        {
            // Silently ignore logging errors to prevent exception multiplication
        }
    }
}
