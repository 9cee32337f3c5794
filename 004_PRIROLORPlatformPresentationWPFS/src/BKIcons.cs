/*
 * Hands out named icon images as WPF ImageSource objects through static read-only properties, each
 * of which passes a fixed short name to one private loader. The loader turns the short name into a
 * ComponentResourceKey scoped to this class and asks the running Application to find the resource
 * under that key. It then freezes the result and keeps it in a static dictionary keyed by the
 * short name. Later reads of the same property return the stored instance without another search,
 * so that dictionary is the only state the properties share. No setup call is needed before the
 * first read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Because the class is static, every consumer in the application domain shares one cache.
    /// Entries are added on first access and never removed, and nothing outside the class can clear
    /// or pre-fill the cache.
    /// </summary>
    public static class BKIcons
    {
        /// <summary>
        /// Maps the short name a property passes (for example "Add", not "BKIconAdd") to the frozen
        /// image found for it, or to null when the search ran while no Application existed. The
        /// default string comparer is ordinal and case-sensitive, so "Add" and "add" would be
        /// separate entries. A name is present only after a lookup that finished without throwing.
        /// </summary>
        private static Dictionary<string, ImageSource> imgCache = new Dictionary<string, ImageSource>();
        /// <summary>
        /// Each property below is a one-line getter that forwards a string literal to
        /// GetDPIMatchingImageSource on every read; the property itself stores nothing. The
        /// literal, not the property name, decides which resource is found. When adding an icon,
        /// the literal must equal the resource id minus its "BKIcon" prefix, or the getter returns
        /// null without any error.
        /// </summary>
        public static ImageSource Accelerometer { get => GetDPIMatchingImageSource("Accelerometer"); }
        /// <summary>
        /// Names that share a stem, such as Accelerometer and AccelerometerWithLabel, are unrelated
        /// keys. The lookup is an exact match on the whole string, never a prefix search, so each
        /// variant needs its own resource and gets its own cache entry.
        /// </summary>
        public static ImageSource AccelerometerWithLabel { get => GetDPIMatchingImageSource("AccelerometerWithLabel"); }
        public static ImageSource AccelerometerWithNumber { get => GetDPIMatchingImageSource("AccelerometerWithNumber"); }
        /// <summary>
        /// Reading Add for the first time: "Add" is not in the cache, so the key becomes type
        /// BKIcons with id "BKIconAdd". The found image is frozen and stored under "Add". A second
        /// read returns that same object straight from the dictionary.
        /// </summary>
        public static ImageSource Add { get => GetDPIMatchingImageSource("Add"); }
        public static ImageSource AddAnnotation { get => GetDPIMatchingImageSource("AddAnnotation"); }
        public static ImageSource AddArchive { get => GetDPIMatchingImageSource("AddArchive"); }
        public static ImageSource AddDatabase { get => GetDPIMatchingImageSource("AddDatabase"); }
        public static ImageSource AddDisplayPage { get => GetDPIMatchingImageSource("AddDisplayPage"); }
        public static ImageSource AddDocument { get => GetDPIMatchingImageSource("AddDocument"); }
        public static ImageSource AddFavorites { get => GetDPIMatchingImageSource("AddFavorites"); }
        public static ImageSource AddFolder { get => GetDPIMatchingImageSource("AddFolder"); }
        public static ImageSource AddLines { get => GetDPIMatchingImageSource("AddLines"); }
        public static ImageSource AddSLM { get => GetDPIMatchingImageSource("AddSLM"); }
        public static ImageSource AddTable { get => GetDPIMatchingImageSource("AddTable"); }
        public static ImageSource AddTestPlan { get => GetDPIMatchingImageSource("AddTestPlan"); }
        public static ImageSource AdminShield { get => GetDPIMatchingImageSource("AdminShield"); }
        public static ImageSource AlignBottom { get => GetDPIMatchingImageSource("AlignBottom"); }
        public static ImageSource AlignBottomLeft { get => GetDPIMatchingImageSource("AlignBottomLeft"); }
        public static ImageSource AlignBottomRight { get => GetDPIMatchingImageSource("AlignBottomRight"); }
        public static ImageSource AlignCenter { get => GetDPIMatchingImageSource("AlignCenter"); }
        public static ImageSource AlignLeft { get => GetDPIMatchingImageSource("AlignLeft"); }
        public static ImageSource AlignRight { get => GetDPIMatchingImageSource("AlignRight"); }
        public static ImageSource AlignTop { get => GetDPIMatchingImageSource("AlignTop"); }
        public static ImageSource AlignTopLeft { get => GetDPIMatchingImageSource("AlignTopLeft"); }
        public static ImageSource AlignTopRight { get => GetDPIMatchingImageSource("AlignTopRight"); }
        public static ImageSource AlphabeticalSortingAscending { get => GetDPIMatchingImageSource("AlphabeticalSortingAscending"); }
        public static ImageSource AlphabeticalSortingDescending { get => GetDPIMatchingImageSource("AlphabeticalSortingDescending"); }
        public static ImageSource AnalyzeSpectrogram { get => GetDPIMatchingImageSource("AnalyzeSpectrogram"); }
        public static ImageSource Append { get => GetDPIMatchingImageSource("Append"); }
        public static ImageSource AppendToSelection { get => GetDPIMatchingImageSource("AppendToSelection"); }
        public static ImageSource AppCore { get => GetDPIMatchingImageSource("AppCore"); }
        public static ImageSource Archive { get => GetDPIMatchingImageSource("Archive"); }
        /// <summary>
        /// Inside this class, the simple name Array used as an expression (as in Array.Resize)
        /// resolves to this property rather than to System.Array. Code added here that needs the
        /// array helpers must therefore write System.Array in full.
        /// </summary>
        public static ImageSource Array { get => GetDPIMatchingImageSource("Array"); }
        public static ImageSource ArrayTest { get => GetDPIMatchingImageSource("ArrayTest"); }
        public static ImageSource ArrowDown { get => GetDPIMatchingImageSource("ArrowDown"); }
        public static ImageSource ArrowLeft { get => GetDPIMatchingImageSource("ArrowLeft"); }
        public static ImageSource ArrowRight { get => GetDPIMatchingImageSource("ArrowRight"); }
        public static ImageSource ArrowTipDown { get => GetDPIMatchingImageSource("ArrowTipDown"); }
        public static ImageSource ArrowTipLeft { get => GetDPIMatchingImageSource("ArrowTipLeft"); }
        public static ImageSource ArrowTipRight { get => GetDPIMatchingImageSource("ArrowTipRight"); }
        public static ImageSource ArrowTipUp { get => GetDPIMatchingImageSource("ArrowTipUp"); }
        public static ImageSource ArrowUp { get => GetDPIMatchingImageSource("ArrowUp"); }
        public static ImageSource Attach { get => GetDPIMatchingImageSource("Attach"); }
        public static ImageSource BatchReporting { get => GetDPIMatchingImageSource("BatchReporting"); }
        public static ImageSource BatchReportingImages { get => GetDPIMatchingImageSource("BatchReportingImages"); }
        public static ImageSource Calculator { get => GetDPIMatchingImageSource("Calculator"); }
        public static ImageSource Calendar { get => GetDPIMatchingImageSource("Calendar"); }
        public static ImageSource Calibration { get => GetDPIMatchingImageSource("Calibration"); }
        public static ImageSource Camera { get => GetDPIMatchingImageSource("Camera"); }
        /// <summary>
        /// Capital runs in a literal, as in "CANData", must be kept exactly. ComponentResourceKey
        /// compares its resource id with string equality, which is case-sensitive, so "CanData"
        /// would find nothing and the getter would return null.
        /// </summary>
        public static ImageSource CANData { get => GetDPIMatchingImageSource("CANData"); }
        public static ImageSource CCLDCamera { get => GetDPIMatchingImageSource("CCLDCamera"); }
        public static ImageSource Channel { get => GetDPIMatchingImageSource("Channel"); }
        public static ImageSource ChannelMapping { get => GetDPIMatchingImageSource("ChannelMapping"); }
        public static ImageSource Clock { get => GetDPIMatchingImageSource("Clock"); }
        public static ImageSource Cloud { get => GetDPIMatchingImageSource("Cloud"); }
        public static ImageSource Collapse { get => GetDPIMatchingImageSource("Collapse"); }
        public static ImageSource Colorbar { get => GetDPIMatchingImageSource("Colorbar"); }
        public static ImageSource Colormap { get => GetDPIMatchingImageSource("Colormap"); }
        public static ImageSource ColormapIsolines { get => GetDPIMatchingImageSource("ColormapIsolines"); }
        public static ImageSource ColormapIsolinesGrid { get => GetDPIMatchingImageSource("ColormapIsolinesGrid"); }
        public static ImageSource Colorscale { get => GetDPIMatchingImageSource("Colorscale"); }
        public static ImageSource ColorWheel { get => GetDPIMatchingImageSource("ColorWheel"); }
        public static ImageSource ColorWheelBW { get => GetDPIMatchingImageSource("ColorWheelBW"); }
        public static ImageSource Copy { get => GetDPIMatchingImageSource("Copy"); }
        public static ImageSource CrosshairCursor { get => GetDPIMatchingImageSource("CrosshairCursor"); }
        public static ImageSource Cut { get => GetDPIMatchingImageSource("Cut"); }
        public static ImageSource Cycle { get => GetDPIMatchingImageSource("Cycle"); }
        public static ImageSource Database { get => GetDPIMatchingImageSource("Database"); }
        public static ImageSource DataGrouping { get => GetDPIMatchingImageSource("DataGrouping"); }
        public static ImageSource Delete { get => GetDPIMatchingImageSource("Delete"); }
        public static ImageSource DeleteDisplayPage { get => GetDPIMatchingImageSource("DeleteDisplayPage"); }
        public static ImageSource Detach { get => GetDPIMatchingImageSource("Detach"); }
        public static ImageSource Dock { get => GetDPIMatchingImageSource("Dock"); }
        public static ImageSource Document { get => GetDPIMatchingImageSource("Document"); }
        public static ImageSource Documentation { get => GetDPIMatchingImageSource("Documentation"); }
        public static ImageSource Dut { get => GetDPIMatchingImageSource("Dut"); }
        public static ImageSource Edit { get => GetDPIMatchingImageSource("Edit"); }
        public static ImageSource EditFavorites { get => GetDPIMatchingImageSource("EditFavorites"); }
        public static ImageSource EditToolBar { get => GetDPIMatchingImageSource("EditToolBar"); }
        public static ImageSource EULA { get => GetDPIMatchingImageSource("EULA"); }
        public static ImageSource Expand { get => GetDPIMatchingImageSource("Expand"); }
        public static ImageSource ExpandCollapseLeft { get => GetDPIMatchingImageSource("ExpandCollapseLeft"); }
        public static ImageSource ExpandCollapseRight { get => GetDPIMatchingImageSource("ExpandCollapseRight"); }
        public static ImageSource ExponentialAverage { get => GetDPIMatchingImageSource("ExponentialAverage"); }
        public static ImageSource Export { get => GetDPIMatchingImageSource("Export"); }
        public static ImageSource ExportToFolder { get => GetDPIMatchingImageSource("ExportToFolder"); }
        /// <summary>
        /// Each fan entry is looked up on its own; reading one does not load or cache its
        /// neighbours. The first display of each icon therefore pays for its own resource search.
        /// </summary>
        public static ImageSource FanAuto { get => GetDPIMatchingImageSource("FanAuto"); }
        public static ImageSource FanHighSpeed { get => GetDPIMatchingImageSource("FanHighSpeed"); }
        public static ImageSource FanLowSpeed { get => GetDPIMatchingImageSource("FanLowSpeed"); }
        public static ImageSource FanNormalSpeed { get => GetDPIMatchingImageSource("FanNormalSpeed"); }
        public static ImageSource FanOff { get => GetDPIMatchingImageSource("FanOff"); }
        /// <summary>
        /// Digits are part of the id: FanSpeed2 looks up "BKIconFanSpeed2". The loader is private
        /// and there is no indexed accessor that builds such names from a number. A caller choosing
        /// among FanSpeed0 to FanSpeed3 by a numeric value has to map that value to the matching
        /// property itself.
        /// </summary>
        public static ImageSource FanSpeed0 { get => GetDPIMatchingImageSource("FanSpeed0"); }
        public static ImageSource FanSpeed1 { get => GetDPIMatchingImageSource("FanSpeed1"); }
        public static ImageSource FanSpeed2 { get => GetDPIMatchingImageSource("FanSpeed2"); }
        public static ImageSource FanSpeed3 { get => GetDPIMatchingImageSource("FanSpeed3"); }
        public static ImageSource FastForward { get => GetDPIMatchingImageSource("FastForward"); }
        /// <summary>
        /// Filled variants are separate ids with their own suffix. Nothing in this class switches
        /// between a plain and a filled form, so a caller that toggles between them reads two
        /// different properties and holds two cached images.
        /// </summary>
        public static ImageSource FastForwardFilled { get => GetDPIMatchingImageSource("FastForwardFilled"); }
        public static ImageSource FastRewind { get => GetDPIMatchingImageSource("FastRewind"); }
        public static ImageSource FastRewindFilled { get => GetDPIMatchingImageSource("FastRewindFilled"); }
        public static ImageSource Favorite { get => GetDPIMatchingImageSource("Favorite"); }
        public static ImageSource FavoriteMixedState { get => GetDPIMatchingImageSource("FavoriteMixedState"); }
        public static ImageSource FilmCamera { get => GetDPIMatchingImageSource("FilmCamera"); }
        public static ImageSource Filter { get => GetDPIMatchingImageSource("Filter"); }
        public static ImageSource First { get => GetDPIMatchingImageSource("First"); }
        public static ImageSource FirstFilled { get => GetDPIMatchingImageSource("FirstFilled"); }
        public static ImageSource FlatVirtualBoxBottom { get => GetDPIMatchingImageSource("FlatVirtualBoxBottom"); }
        public static ImageSource FlatVirtualBoxTop { get => GetDPIMatchingImageSource("FlatVirtualBoxTop"); }
        public static ImageSource FlatVirtualBoxTotal { get => GetDPIMatchingImageSource("FlatVirtualBoxTotal"); }
        public static ImageSource FlipReferenceAndResponse { get => GetDPIMatchingImageSource("FlipReferenceAndResponse"); }
        public static ImageSource Folder { get => GetDPIMatchingImageSource("Folder"); }
        public static ImageSource FontBold { get => GetDPIMatchingImageSource("FontBold"); }
        public static ImageSource FontItalic { get => GetDPIMatchingImageSource("FontItalic"); }
        public static ImageSource FontUnderline { get => GetDPIMatchingImageSource("FontUnderline"); }
        public static ImageSource Frontend { get => GetDPIMatchingImageSource("Frontend"); }
        public static ImageSource FrontendConnect { get => GetDPIMatchingImageSource("FrontendConnect"); }
        public static ImageSource FrontendDisconnect { get => GetDPIMatchingImageSource("FrontendDisconnect"); }
        public static ImageSource FrontendInfo { get => GetDPIMatchingImageSource("FrontendInfo"); }
        public static ImageSource Frontends { get => GetDPIMatchingImageSource("Frontends"); }
        public static ImageSource FrontendsClear { get => GetDPIMatchingImageSource("FrontendsClear"); }
        public static ImageSource FrontendsLazyload { get => GetDPIMatchingImageSource("FrontendsLazyload"); }
        public static ImageSource FrontendsSleeping { get => GetDPIMatchingImageSource("FrontendsSleeping"); }
        public static ImageSource Function { get => GetDPIMatchingImageSource("Function"); }
        public static ImageSource FullScreen { get => GetDPIMatchingImageSource("FullScreen"); }
        public static ImageSource Gallery { get => GetDPIMatchingImageSource("Gallery"); }
        public static ImageSource GetChannelDetails { get => GetDPIMatchingImageSource("GetChannelDetails"); }
        public static ImageSource GroupView { get => GetDPIMatchingImageSource("GroupView"); }
        public static ImageSource Hammer { get => GetDPIMatchingImageSource("Hammer"); }
        public static ImageSource HardwareTable { get => GetDPIMatchingImageSource("HardwareTable"); }
        public static ImageSource Help { get => GetDPIMatchingImageSource("Help"); }
        public static ImageSource Home { get => GetDPIMatchingImageSource("Home"); }
        public static ImageSource Import { get => GetDPIMatchingImageSource("Import"); }
        public static ImageSource ImportConvert { get => GetDPIMatchingImageSource("ImportConvert"); }
        public static ImageSource ImportCopy { get => GetDPIMatchingImageSource("ImportCopy"); }
        public static ImageSource ImportLink { get => GetDPIMatchingImageSource("ImportLink"); }
        public static ImageSource ImportLinkToRecording { get => GetDPIMatchingImageSource("ImportLinkToRecording"); }
        public static ImageSource Infinite { get => GetDPIMatchingImageSource("Infinite"); }
        public static ImageSource Info { get => GetDPIMatchingImageSource("Info"); }
        public static ImageSource JumpToEnd { get => GetDPIMatchingImageSource("JumpToEnd"); }
        public static ImageSource JumpToEndFilled { get => GetDPIMatchingImageSource("JumpToEndFilled"); }
        public static ImageSource JumpToStart { get => GetDPIMatchingImageSource("JumpToStart"); }
        public static ImageSource JumpToStartFilled { get => GetDPIMatchingImageSource("JumpToStartFilled"); }
        public static ImageSource LabShop { get => GetDPIMatchingImageSource("LabShop"); }
        public static ImageSource Last { get => GetDPIMatchingImageSource("Last"); }
        public static ImageSource LastFilled { get => GetDPIMatchingImageSource("LastFilled"); }
        public static ImageSource Legend { get => GetDPIMatchingImageSource("Legend"); }
        public static ImageSource LevelMeter { get => GetDPIMatchingImageSource("LevelMeter"); }
        public static ImageSource LinearAverage { get => GetDPIMatchingImageSource("LinearAverage"); }
        public static ImageSource ListItemMoveDown { get => GetDPIMatchingImageSource("ListItemMoveDown"); }
        public static ImageSource ListItemMoveToBottom { get => GetDPIMatchingImageSource("ListItemMoveToBottom"); }
        public static ImageSource ListItemMoveToTop { get => GetDPIMatchingImageSource("ListItemMoveToTop"); }
        public static ImageSource ListItemMoveUp { get => GetDPIMatchingImageSource("ListItemMoveUp"); }
        public static ImageSource ListView { get => GetDPIMatchingImageSource("ListView"); }
        public static ImageSource Lock { get => GetDPIMatchingImageSource("Lock"); }
        public static ImageSource LookThroughArray { get => GetDPIMatchingImageSource("LookThroughArray"); }
        public static ImageSource Loop { get => GetDPIMatchingImageSource("Loop"); }
        public static ImageSource LoopSelected { get => GetDPIMatchingImageSource("LoopSelected"); }
        public static ImageSource Mail { get => GetDPIMatchingImageSource("Mail"); }
        public static ImageSource Map { get => GetDPIMatchingImageSource("Map"); }
        public static ImageSource MathApproximate { get => GetDPIMatchingImageSource("MathApproximate"); }
        public static ImageSource MathAsymptoticallyEqual { get => GetDPIMatchingImageSource("MathAsymptoticallyEqual"); }
        public static ImageSource MathEqual { get => GetDPIMatchingImageSource("MathEqual"); }
        public static ImageSource MathInBetween { get => GetDPIMatchingImageSource("MathInBetween"); }
        public static ImageSource MathWithinRange { get => GetDPIMatchingImageSource("MathWithinRange"); }
        public static ImageSource Menu { get => GetDPIMatchingImageSource("Menu"); }
        public static ImageSource Measure { get => GetDPIMatchingImageSource("Measure"); }
        public static ImageSource MetaData { get => GetDPIMatchingImageSource("MetaData"); }
        public static ImageSource Microphone { get => GetDPIMatchingImageSource("Microphone"); }
        public static ImageSource Movie { get => GetDPIMatchingImageSource("Movie"); }
        public static ImageSource Mute { get => GetDPIMatchingImageSource("Mute"); }
        public static ImageSource NameAndDescription { get => GetDPIMatchingImageSource("NameAndDescription"); }
        public static ImageSource Next { get => GetDPIMatchingImageSource("Next"); }
        public static ImageSource NextFilled { get => GetDPIMatchingImageSource("NextFilled"); }
        public static ImageSource NoiseFloor { get => GetDPIMatchingImageSource("NoiseFloor"); }
        public static ImageSource Note { get => GetDPIMatchingImageSource("Note"); }
        public static ImageSource NotFavorite { get => GetDPIMatchingImageSource("NotFavorite"); }
        public static ImageSource NVHSimulator { get => GetDPIMatchingImageSource("NVHSimulator"); }
        public static ImageSource Open { get => GetDPIMatchingImageSource("Open"); }
        public static ImageSource Options { get => GetDPIMatchingImageSource("Options"); }
        public static ImageSource OrderMapping { get => GetDPIMatchingImageSource("OrderMapping"); }
        public static ImageSource OverlayDisplays { get => GetDPIMatchingImageSource("OverlayDisplays"); }
        public static ImageSource OverlayGraphs { get => GetDPIMatchingImageSource("OverlayGraphs"); }
        public static ImageSource PanelBottom { get => GetDPIMatchingImageSource("PanelBottom"); }
        public static ImageSource PanelCollapseHorizontally { get => GetDPIMatchingImageSource("PanelCollapseHorizontally"); }
        public static ImageSource PanelCollapseVertically { get => GetDPIMatchingImageSource("PanelCollapseVertically"); }
        public static ImageSource PanelLayoutHorizontal { get => GetDPIMatchingImageSource("PanelLayoutHorizontal"); }
        public static ImageSource PanelLayoutVertical { get => GetDPIMatchingImageSource("PanelLayoutVertical"); }
        public static ImageSource PanelLeft { get => GetDPIMatchingImageSource("PanelLeft"); }
        public static ImageSource PanelOptions { get => GetDPIMatchingImageSource("PanelOptions"); }
        public static ImageSource PanelRestore { get => GetDPIMatchingImageSource("PanelRestore"); }
        public static ImageSource PanelRight { get => GetDPIMatchingImageSource("PanelRight"); }
        public static ImageSource PanelTop { get => GetDPIMatchingImageSource("PanelTop"); }
        public static ImageSource Parameters { get => GetDPIMatchingImageSource("Parameters"); }
        public static ImageSource Pause { get => GetDPIMatchingImageSource("Pause"); }
        public static ImageSource PauseFilled { get => GetDPIMatchingImageSource("PauseFilled"); }
        public static ImageSource PauseMonitor { get => GetDPIMatchingImageSource("PauseMonitor"); }
        public static ImageSource Paste { get => GetDPIMatchingImageSource("Paste"); }
        public static ImageSource Photo { get => GetDPIMatchingImageSource("Photo"); }
        public static ImageSource Pinned { get => GetDPIMatchingImageSource("Pinned"); }
        public static ImageSource PrepareReport { get => GetDPIMatchingImageSource("PrepareReport"); }
        public static ImageSource Previous { get => GetDPIMatchingImageSource("Previous"); }
        public static ImageSource PreviousFilled { get => GetDPIMatchingImageSource("PreviousFilled"); }
        public static ImageSource ProcessChain { get => GetDPIMatchingImageSource("ProcessChain"); }
        public static ImageSource ProcessElement { get => GetDPIMatchingImageSource("ProcessElement"); }
        public static ImageSource ProcessElements { get => GetDPIMatchingImageSource("ProcessElements"); }
        public static ImageSource ProjectTreeProfile { get => GetDPIMatchingImageSource("ProjectTreeProfile"); }
        public static ImageSource ProjectBrowser { get => GetDPIMatchingImageSource("ProjectBrowser"); }
        public static ImageSource PropertyPanelIconMode { get => GetDPIMatchingImageSource("PropertyPanelIconMode"); }
        public static ImageSource PropertyPanelNormalMode { get => GetDPIMatchingImageSource("PropertyPanelNormalMode"); }
        public static ImageSource Properties { get => GetDPIMatchingImageSource("Properties"); }
        public static ImageSource PULSELogo { get => GetDPIMatchingImageSource("PULSELogo"); }
        public static ImageSource ReadOnly { get => GetDPIMatchingImageSource("ReadOnly"); }
        public static ImageSource Redo { get => GetDPIMatchingImageSource("Redo"); }
        public static ImageSource Refresh { get => GetDPIMatchingImageSource("Refresh"); }
        public static ImageSource Remove { get => GetDPIMatchingImageSource("Remove"); }
        public static ImageSource ReportDisplayPage { get => GetDPIMatchingImageSource("ReportDisplayPage"); }
        public static ImageSource ReportSelectedDisplay { get => GetDPIMatchingImageSource("ReportSelectedDisplay"); }
        public static ImageSource Reset { get => GetDPIMatchingImageSource("Reset"); }
        public static ImageSource Reverse { get => GetDPIMatchingImageSource("Reverse"); }
        public static ImageSource ReverseFilled { get => GetDPIMatchingImageSource("ReverseFilled"); }
        public static ImageSource Rewind { get => GetDPIMatchingImageSource("Rewind"); }
        public static ImageSource RotateAnticlockwise { get => GetDPIMatchingImageSource("RotateAnticlockwise"); }
        public static ImageSource RotateClockwise { get => GetDPIMatchingImageSource("RotateClockwise"); }
        public static ImageSource RPMRunUp { get => GetDPIMatchingImageSource("RPMRunUp"); }
        public static ImageSource Run { get => GetDPIMatchingImageSource("Run"); }
        public static ImageSource RunFilled { get => GetDPIMatchingImageSource("RunFilled"); }
        public static ImageSource RunFaster { get => GetDPIMatchingImageSource("RunFaster"); }
        public static ImageSource RunFasterFilled { get => GetDPIMatchingImageSource("RunFasterFilled"); }
        public static ImageSource RunSlower { get => GetDPIMatchingImageSource("RunSlower"); }
        public static ImageSource RunSlowerFilled { get => GetDPIMatchingImageSource("RunSlowerFilled"); }
        /// <summary>
        /// The returned image is frozen and shared by every reader of this name. A caller that
        /// wants to change it, for example to recolour it, must work on a Clone, because modifying
        /// a frozen Freezable directly throws InvalidOperationException.
        /// </summary>
        public static ImageSource Save { get => GetDPIMatchingImageSource("Save"); }
        public static ImageSource SaveWithoutData { get => GetDPIMatchingImageSource("SaveWithoutData"); }
        public static ImageSource SaveFunction { get => GetDPIMatchingImageSource("SaveFunction"); }
        public static ImageSource SavePath { get => GetDPIMatchingImageSource("SavePath"); }
        public static ImageSource SaveTable { get => GetDPIMatchingImageSource("SaveTable"); }
        public static ImageSource SaveToProject { get => GetDPIMatchingImageSource("SaveToProject"); }
        public static ImageSource Search { get => GetDPIMatchingImageSource("Search"); }
        public static ImageSource Select { get => GetDPIMatchingImageSource("Select"); }
        public static ImageSource SelectAll { get => GetDPIMatchingImageSource("SelectAll"); }
        public static ImageSource SelectInvert { get => GetDPIMatchingImageSource("SelectInvert"); }
        public static ImageSource SelectItem { get => GetDPIMatchingImageSource("SelectItem"); }
        public static ImageSource SelectNone { get => GetDPIMatchingImageSource("SelectNone"); }
        public static ImageSource SelectReferenceAndResponseDOFS { get => GetDPIMatchingImageSource("SelectReferenceAndResponseDOFS"); }
        public static ImageSource SelectReferenceDOFS { get => GetDPIMatchingImageSource("SelectReferenceDOFS"); }
        public static ImageSource SelectResponseDOFS { get => GetDPIMatchingImageSource("SelectResponseDOFS"); }
        public static ImageSource SelectionCursor { get => GetDPIMatchingImageSource("SelectionCursor"); }
        public static ImageSource Shaker { get => GetDPIMatchingImageSource("Shaker"); }
        public static ImageSource SidePanelLeft { get => GetDPIMatchingImageSource("SidePanelLeft"); }
        public static ImageSource SidePanelRight { get => GetDPIMatchingImageSource("SidePanelRight"); }
        /// <summary>
        /// Every getter performs a dictionary check inside a try block on each read. After a
        /// successful first load, the same object comes back every time, so code that reads an icon
        /// repeatedly can keep the reference instead of calling the getter again.
        /// </summary>
        public static ImageSource SignalMonitor { get => GetDPIMatchingImageSource("SignalMonitor"); }
        public static ImageSource SimpleDatabase { get => GetDPIMatchingImageSource("SimpleDatabase"); }
        public static ImageSource Sleep { get => GetDPIMatchingImageSource("Sleep"); }
        public static ImageSource SLM { get => GetDPIMatchingImageSource("SLM"); }
        public static ImageSource SLMDataTransfer { get => GetDPIMatchingImageSource("SLMDataTransfer"); }
        /// <summary>
        /// A different literal always means a different resource, even where two properties might
        /// show similar pictures. There is no aliasing between names here, so SortAz and
        /// AlphabeticalSortingAscending resolve and cache independently.
        /// </summary>
        public static ImageSource SortAz { get => GetDPIMatchingImageSource("SortAz"); }
        public static ImageSource SortZa { get => GetDPIMatchingImageSource("SortZa"); }
        public static ImageSource Spectrum { get => GetDPIMatchingImageSource("Spectrum"); }
        public static ImageSource Stop { get => GetDPIMatchingImageSource("Stop"); }
        public static ImageSource StopFilled { get => GetDPIMatchingImageSource("StopFilled"); }
        public static ImageSource SwPackage { get => GetDPIMatchingImageSource("SwPackage"); }
        public static ImageSource TableAddRow { get => GetDPIMatchingImageSource("TableAddRow"); }
        public static ImageSource TableRemoveRow { get => GetDPIMatchingImageSource("TableRemoveRow"); }
        public static ImageSource TableView { get => GetDPIMatchingImageSource("TableView"); }
        public static ImageSource TabsHorizontallyOriented { get => GetDPIMatchingImageSource("TabsHorizontallyOriented"); }
        public static ImageSource TabsVerticallyOriented { get => GetDPIMatchingImageSource("TabsVerticallyOriented"); }
        public static ImageSource TabView { get => GetDPIMatchingImageSource("TabView"); }
        public static ImageSource Tacho { get => GetDPIMatchingImageSource("Tacho"); }
        public static ImageSource TaskArea { get => GetDPIMatchingImageSource("TaskArea"); }
        public static ImageSource TaskSelector { get => GetDPIMatchingImageSource("TaskSelector"); }
        public static ImageSource TeamServer { get => GetDPIMatchingImageSource("TeamServer"); }
        public static ImageSource TeamServerIn { get => GetDPIMatchingImageSource("TeamServerIn"); }
        public static ImageSource TeamServerOut { get => GetDPIMatchingImageSource("TeamServerOut"); }
        public static ImageSource TestPlan { get => GetDPIMatchingImageSource("TestPlan"); }
        public static ImageSource TestFailure { get => GetDPIMatchingImageSource("TestFailure"); }
        public static ImageSource TestReady { get => GetDPIMatchingImageSource("TestReady"); }
        public static ImageSource TestRunning { get => GetDPIMatchingImageSource("TestRunning"); }
        public static ImageSource TestSuccess { get => GetDPIMatchingImageSource("TestSuccess"); }
        public static ImageSource Text { get => GetDPIMatchingImageSource("Text"); }
        public static ImageSource Thermometer { get => GetDPIMatchingImageSource("Thermometer"); }
        public static ImageSource TileView { get => GetDPIMatchingImageSource("TileView"); }
        public static ImageSource TimeDataRecord { get => GetDPIMatchingImageSource("TimeDataRecord"); }
        public static ImageSource TimeEditor { get => GetDPIMatchingImageSource("TimeEditor"); }
        public static ImageSource ToggleArrayFrontView { get => GetDPIMatchingImageSource("ToggleArrayFrontView"); }
        public static ImageSource ToggleNodeLabels { get => GetDPIMatchingImageSource("ToggleNodeLabels"); }
        public static ImageSource TreeView { get => GetDPIMatchingImageSource("TreeView"); }
        public static ImageSource TTLSignal { get => GetDPIMatchingImageSource("TTLSignal"); }
        public static ImageSource TutorialMovies { get => GetDPIMatchingImageSource("TutorialMovies"); }
        public static ImageSource Undo { get => GetDPIMatchingImageSource("Undo"); }
        public static ImageSource Undock { get => GetDPIMatchingImageSource("Undock"); }
        public static ImageSource Unlock { get => GetDPIMatchingImageSource("Unlock"); }
        public static ImageSource Unpinned { get => GetDPIMatchingImageSource("Unpinned"); }
        public static ImageSource Unsorted { get => GetDPIMatchingImageSource("Unsorted"); }
        public static ImageSource VibrationController { get => GetDPIMatchingImageSource("VibrationController"); }
        public static ImageSource VirtualFrontends { get => GetDPIMatchingImageSource("VirtualFrontends"); }
        public static ImageSource Voice { get => GetDPIMatchingImageSource("Voice"); }
        public static ImageSource Volume0 { get => GetDPIMatchingImageSource("Volume0"); }
        public static ImageSource Volume1 { get => GetDPIMatchingImageSource("Volume1"); }
        public static ImageSource Volume2 { get => GetDPIMatchingImageSource("Volume2"); }
        public static ImageSource Volume3 { get => GetDPIMatchingImageSource("Volume3"); }
        public static ImageSource VolumeLeft { get => GetDPIMatchingImageSource("VolumeLeft"); }
        public static ImageSource VolumeRight { get => GetDPIMatchingImageSource("VolumeRight"); }
        public static ImageSource VolumeVelocitySourceList { get => GetDPIMatchingImageSource("VolumeVelocitySourceList"); }
        public static ImageSource WindTunnel { get => GetDPIMatchingImageSource("WindTunnel"); }
        /// <summary>
        /// Because these are static properties, XAML can read them with x:Static. That markup reads
        /// the value once when the element is loaded, and this class raises no change events. An
        /// element that received null at that moment keeps null.
        /// </summary>
        public static ImageSource ZoomAll { get => GetDPIMatchingImageSource("ZoomAll"); }
        public static ImageSource ZoomIn { get => GetDPIMatchingImageSource("ZoomIn"); }
        public static ImageSource ZoomOut { get => GetDPIMatchingImageSource("ZoomOut"); }
        public static ImageSource ZoomArea { get => GetDPIMatchingImageSource("ZoomArea"); }
        /// <summary>
        /// Declaration order of the properties has no effect on behaviour. Each property resolves
        /// only its own key when it is read, so properties can be added or moved anywhere in the
        /// list.
        /// </summary>
        public static ImageSource ZoomAreaAll { get => GetDPIMatchingImageSource("ZoomAreaAll"); }
        /// <summary>
        /// Returns the resource key for a short name without searching for anything: the owning
        /// type is BKIcons and the id is "BKIcon" followed by the name, so "Save" gives id
        /// "BKIconSave". GetDPIMatchingImageSource builds an identical key inline rather than
        /// calling this method. A change to the prefix has to be made in both places to keep them
        /// in step.
        /// </summary>
        private static ComponentResourceKey GetDPIMatchingKey(string ShortID)
        {
            // ComponentResourceKey equality compares both the type and the id. A freshly created
            // key therefore matches a resource registered under the same type and id. A resource
            // whose key uses the same id with a different type would not match.
            return new ComponentResourceKey(typeof(BKIcons), "BKIcon" + ShortID);
        }
        /// <summary>
        /// Returns the cached image for a short name, or looks it up, freezes it and caches it. It
        /// returns null instead of throwing in several cases: when Application.Current is null,
        /// when no resource has the key, when the resource is not an ImageSource, or when the image
        /// cannot be frozen.
        /// </summary>
        private static ImageSource GetDPIMatchingImageSource(string ShortID)
        {
            // The try covers the cache check as well as the search, so any exception on this path
            // becomes a null result. That includes a null ShortID, which makes ContainsKey throw
            // ArgumentNullException.
            try
            {
                // On a cache hit the stored value is returned as is, including a stored null. Once
                // a name has been cached as null, no new search is made for it, even if an
                // Application exists by the time of a later read.
                if (imgCache.ContainsKey(ShortID))
                    return imgCache[ShortID];
                // Application.FindResource searches the application's resources and then the
                // system and theme resources. It throws ResourceReferenceKeyNotFoundException when
                // the key is absent, which lands in the catch below. The null-conditional operator
                // makes the expression null when Application.Current is null, as in a process that
                // never created a WPF Application, and casting null to ImageSource succeeds. A
                // resource of another type makes the cast throw InvalidCastException, which is
                // also caught.
                ImageSource imgSource = (ImageSource)Application.Current?.FindResource(new ComponentResourceKey(typeof(BKIcons), "BKIcon" + ShortID));
                // Freezing makes the image read-only and lets it be used from threads other than
                // the one that created it. Freeze throws InvalidOperationException for an image
                // that cannot be frozen. Since this runs before the cache write, such a name is
                // not stored and is searched for again on the next read.
                imgSource?.Freeze();
                // The indexer assignment adds the entry, or overwrites one already present,
                // without throwing. Dictionary.Add would throw on a duplicate key instead.
                imgCache[ShortID] = imgSource;
                // The instance just cached is the one returned, so the first caller and every
                // later caller of this name hold one shared frozen object.
                return imgSource;
            }
            catch
            {
                // A null result does not say which failure occurred, and an Image whose Source is
                // null draws nothing. Nothing is cached on this path, so the next read of the same
                // name repeats the full lookup.
                return null;
            }
        }
    }
}
