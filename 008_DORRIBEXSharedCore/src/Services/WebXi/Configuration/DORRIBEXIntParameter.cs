/*
 * Adds no members to DORRIBEXIndexedParameter; used for the audio recording settings.
 */
namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration;

public class DORRIBEXIntParameter : DORRIBEXIndexedParameter
{
}
