// Stand-in for the Microsoft.Office.Core enums of Office's shared library (office.dll) that ExcelWriter names.
// Values are Office's own.
namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2, msoLanguageIDHelp = 3 }
    public enum MsoTextOrientation { msoTextOrientationHorizontal = 1 }
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }
}
