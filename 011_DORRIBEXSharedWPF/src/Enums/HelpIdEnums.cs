/*
 * Help topic identifiers in three blocks starting at 1000, 2000 and 3000. A member without an
 * explicit value takes the previous value plus one. Inserting such a member inside a block shifts
 * every later member of that block, so new topics belong at the end of a block or need an explicit
 * number.
 */
namespace DORRIBEX.Shared.WPF.Enums;

public enum HelpIdEnums
{
    // OLD (Netproto) Online Help mapping
    #region map

    NP_project_browser = 1000,
    NP_task_window = 1001,
    NP_measurement_tab = 1002,
    NP_gallery_tab = 1003,
    NP_map_tab = 1004,
    NP_unattached_annotations = 1005,
    NP_map_window = 1006,
    NP_gallery_window = 1007,
    NP_voice_memos_window = 1008,
    NP_notes_window = 1009,
    NP_measurement_tab_top = 1010,
    NP_measurement_tab_bottom = 1011,
    NP_import_dialog = 1012,
    NP_export_dialog = 1013,
    NP_help_window = 1014,
    NP_options_window = 1015,
    NP_openproject_dialog = 1017,
    /// <summary>
    /// The values are explicit, so listing 1016 after 1017 has no effect.
    /// </summary>
    NP_report_preview = 1016,
    NP_share_dialog = 1018,

    #endregion
    
    // NEW (Expert Noise) Online Help mapping
    #region map

    ENP_project_browser = 2000,
    ENP_unattached_annotations = 2001,
    ENP_measurement_tab = 2002,
    /// <summary>
    /// The numbering continues implicitly: ENP_gallery_tab is 2003, and ENP_background_calc ends
    /// the block at 2030.
    /// </summary>
    ENP_gallery_tab,
    ENP_gallery_unattached,
    ENP_gallery_attached,
    ENP_voice_memos_unattached,
    ENP_voice_memos_attached,
    ENP_notes_unattached,
    ENP_notes_attached,
    ENP_spectrum,
    ENP_tasks,
    ENP_import_dialog,
    ENP_export_dialog,
    ENP_help,
    ENP_openproject_dialog,
    ENP_report_preview,
    ENP_share_dialog,
    ENP_markersettings_window,
    ENP_profilesearch_window,
    ENP_postprocessingpara_window,
    ENP_map_tab,
    ENP_map_sidepanel,
    ENP_options_window,
    ENP_demodata_window,
    ENP_calculations_tab,
    ENP_assessments_tab,
    ENP_residual_calc,
    ENP_tonality_calc,
    ENP_impulsivity_calc,
    ENP_background_calc,

    #endregion

    // Building acoustics topics: their own block at 3000, as NP (1000) and ENP (2000) have.
    #region map

    BAP_createproject_name = 3000,
    BAP_createproject_setup,
    BAP_createproject_rooms,
    BAP_createproject_partitions,
    BAP_geometrysettings,
    BAP_calculationsettings,
    BAP_upload,
    // Topics the building acoustics main window asks for by page.
    MainPage,
    /// <summary>
    /// MainPage continues from BAP_upload (3006) as 3007, so this member is 3008 and ReportPage is
    /// 3017.
    /// </summary>
    BuildingAcousticsApplicationView,
    ImportMeasurementButton,
    MeasurementConfigPage,
    EditPartitionView,
    SampleReceiver,
    BandLevelsTables,
    TestResultsTables,
    ResultsCurves,
    CommentsPage,
    ReportPage

    #endregion
}
