/*
 * Resolves large color icons from the running WPF application's resources as frozen ImageSources.
 * Every property passes a short name to GetDPIMatchingImageSource, which wraps it as "BKIcon" +
 * name + "LargeColor" and looks it up under the BKIcons owner type, so these ids differ from the
 * other icon classes' only by suffix. Each read performs a fresh lookup with nothing cached, and
 * any failure yields null instead of an exception, so callers must handle null images.
 */
using System.Windows;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
  /// <summary>
  /// Holds no state: a result depends only on what Application.Current's resource lookup finds at
  /// the moment of each read.
  /// </summary>
  public static class BKLargeColorIcons
  {
    /// <summary>
    /// Property name and short id match in every entry, so Abort resolves BKIconAbortLargeColor;
    /// renaming a property without its string keeps the old resource id in use.
    /// </summary>
    public static ImageSource Abort                                                     { get => GetDPIMatchingImageSource("Abort"); }
    public static ImageSource AccelerometerDefineMounting                               { get => GetDPIMatchingImageSource("AccelerometerDefineMounting"); }
    public static ImageSource AccelerometerEstablishMounting                            { get => GetDPIMatchingImageSource("AccelerometerEstablishMounting"); }
    public static ImageSource AccelerometerMounted                                      { get => GetDPIMatchingImageSource("AccelerometerMounted"); }
    public static ImageSource AccelerometerMountingUnknown                              { get => GetDPIMatchingImageSource("AccelerometerMountingUnknown"); }
    public static ImageSource AccelerometerMountingVerified                             { get => GetDPIMatchingImageSource("AccelerometerMountingVerified"); }
    public static ImageSource AccelerometerMountingPretestSuspended                     { get => GetDPIMatchingImageSource("AccelerometerMountingPretestSuspended"); }
    public static ImageSource AccelerometerMountingPretestUpDown                        { get => GetDPIMatchingImageSource("AccelerometerMountingPretestUpDown"); }
    public static ImageSource AccelerometerVerifyMounting                               { get => GetDPIMatchingImageSource("AccelerometerVerifyMounting"); }
    public static ImageSource Accept                                                    { get => GetDPIMatchingImageSource("Accept"); }
    public static ImageSource AutoNext                                                  { get => GetDPIMatchingImageSource("AutoNext"); }
    public static ImageSource AutoRun                                                   { get => GetDPIMatchingImageSource("AutoRun"); }
    public static ImageSource AutoStopContinue                                          { get => GetDPIMatchingImageSource("AutoStopContinue"); }
    public static ImageSource AutoUndoAverage                                           { get => GetDPIMatchingImageSource("AutoUndoAverage"); }
    public static ImageSource Delete                                                    { get => GetDPIMatchingImageSource("Delete"); }
    public static ImageSource Exit                                                      { get => GetDPIMatchingImageSource("Exit"); }
    public static ImageSource Generator                                                 { get => GetDPIMatchingImageSource("Generator"); }
    public static ImageSource Initialize                                                { get => GetDPIMatchingImageSource("Initialize"); }
    public static ImageSource Marker                                                    { get => GetDPIMatchingImageSource("Marker"); }
    public static ImageSource Measure                                                   { get => GetDPIMatchingImageSource("Measure"); }
    public static ImageSource Next                                                      { get => GetDPIMatchingImageSource("Next"); }
    public static ImageSource Pause                                                     { get => GetDPIMatchingImageSource("Pause"); }
    public static ImageSource PauseOutlined                                             { get => GetDPIMatchingImageSource("PauseOutlined"); }
    public static ImageSource Previous                                                  { get => GetDPIMatchingImageSource("Previous"); }
    public static ImageSource Record                                                    { get => GetDPIMatchingImageSource("Record"); }
    public static ImageSource Reset                                                     { get => GetDPIMatchingImageSource("Reset"); }
    public static ImageSource Run                                                       { get => GetDPIMatchingImageSource("Run"); }
    public static ImageSource RunOutlined                                               { get => GetDPIMatchingImageSource("RunOutlined"); }
    public static ImageSource StepDown                                                  { get => GetDPIMatchingImageSource("StepDown"); }
    public static ImageSource StepManually                                              { get => GetDPIMatchingImageSource("StepManually"); }
    public static ImageSource StepUp                                                    { get => GetDPIMatchingImageSource("StepUp"); }
    public static ImageSource Stop                                                      { get => GetDPIMatchingImageSource("Stop"); }
    public static ImageSource StopOutlined                                              { get => GetDPIMatchingImageSource("StopOutlined"); }
    public static ImageSource ThumbsDown                                                { get => GetDPIMatchingImageSource("ThumbsDown"); }
    public static ImageSource ThumbsUp                                                  { get => GetDPIMatchingImageSource("ThumbsUp"); }
    public static ImageSource TimeDataRecord                                            { get => GetDPIMatchingImageSource("TimeDataRecord"); }
    public static ImageSource UndoAverage                                               { get => GetDPIMatchingImageSource("UndoAverage"); }

    /// <summary>
    /// A non-null result needs a running Application whose resource lookup finds an ImageSource
    /// under the BKIcons owner type with the built id.
    /// </summary>
    private static ImageSource GetDPIMatchingImageSource(string ShortID)
    {
      // The try covers lookup, cast and freeze together: a missing key (FindResource throws), a
      // resource that is not an ImageSource (InvalidCastException) or an image that cannot be
      // frozen (Freeze throws InvalidOperationException) all end in the catch.
      try
      {
        // With no Application the null-conditional call yields null and casting null succeeds, so
        // that case returns null without reaching the catch.
        ImageSource Value = (ImageSource)Application.Current?.FindResource(new ComponentResourceKey(typeof(BKIcons), "BKIcon" + ShortID + "LargeColor"));
        // Freezing makes the returned image read-only and usable from threads other than the one
        // that created it; it is skipped when the lookup gave null.
        Value?.Freeze();
        return Value;
      }
      catch
      {
        // Callers cannot tell a missing resource from a failed freeze or an absent Application;
        // every one of these comes back as null.
        return null;
      }
    }
  }
}
