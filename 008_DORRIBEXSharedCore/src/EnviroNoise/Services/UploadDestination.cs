/*
 * Two values, Unknown and Known; Unknown is zero and the default.
 */
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services;

public enum UploadDestination
{
    Unknown,
    Known
}
