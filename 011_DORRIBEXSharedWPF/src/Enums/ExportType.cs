/*
 * Kinds of export output: Excel or plain text.
 */
namespace DORRIBEX.Shared.WPF.Enums;

public enum ExportType
{
    Excel,
    Text
}
