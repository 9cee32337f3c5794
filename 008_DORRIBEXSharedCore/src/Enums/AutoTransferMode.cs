/*
 * Three-way choice of Yes, No or Prompt; Yes is zero, so it is the default value.
 */
namespace DORRIBEX.Shared.Core.Enums;

public enum AutoTransferMode
{
    Yes,
    No,
    Prompt
}
