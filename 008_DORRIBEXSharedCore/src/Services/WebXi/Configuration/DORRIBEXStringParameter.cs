/*
 * String-valued parameter whose GetValueDomainName returns the string value itself.
 */
namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class DORRIBEXStringParameter : DORRIBEXBaseParameter<string>
{
}
