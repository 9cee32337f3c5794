using System.Net.Http;
using System.Net.Http.Headers;

namespace DORRIBEX.Shared.Core.Factories;

/// <summary>
/// Delegating http client handler.
/// </summary>
public class DiagnosticsHandler : DelegatingHandler
{
	/// <summary>
	/// Initializes a new instance of the <see cref="DiagnosticsHandler"/> class.
	/// </summary>
	/// <param name="innerHandler">Inner http handle.</param>
	public DiagnosticsHandler(HttpMessageHandler innerHandler) : base(innerHandler)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="DiagnosticsHandler"/> class.
	/// </summary>
	public DiagnosticsHandler()
	{
	}
}
