/*
 * Ways of writing Excel exports, with Auto first as the default.
 */
namespace DORRIBEX.Shared.WPF.Enums;

public enum ExcelFormat
{
    Auto,
    Interop,
    OpenXMLDom,
    OpenXMLWriter
}
