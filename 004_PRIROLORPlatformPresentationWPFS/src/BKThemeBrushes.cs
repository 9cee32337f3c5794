/*
 * Resolves WPF brushes for a light or dark look, optionally varied by a theme color, from
 * ComponentResourceKey resources owned by this class. Each static Brush property calls
 * ThemeKeyToBrush on every read. That method builds a key from the mode prefix, the property's own
 * name and, for some properties, the name of BKApp.ThemeColor, then fetches and freezes the brush.
 * UpdateThemeBrushes walks a fixed list of short names and copies each matching themed resource
 * into Application.Current.Resources under the bare short name, so string-keyed lookups follow the
 * current mode and color. Both paths read BKApp.IsInDarkMode and BKApp.ThemeColor at call time and
 * keep no state of their own.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Has no fields; every value is computed on demand from application state, so reading a
    /// property after the mode or color has changed already yields the new brush without a refresh
    /// step. Properties that pass true look up a key ending in the theme color name; properties
    /// that pass false look up one without it.
    /// </summary>
    public static class BKThemeBrushes
    {
        /// <summary>
        /// Typical plain lookup: nameof yields "ButtonBackground", so in light mode the getter
        /// fetches BKLightButtonBackground and in dark mode BKDarkButtonBackground. Renaming a
        /// property renames the key it asks for, so the resource id in XAML must change with it.
        /// </summary>
        public static Brush ButtonBackground => ThemeKeyToBrush(nameof(ButtonBackground), false);
        /// <summary>
        /// Passes true, so the key also carries the color name: dark mode with Coral gives
        /// BKDarkSpecialButtonShadowCoral, and a color with no case in the switch gives
        /// BKDarkSpecialButtonShadowNoThemeUsed.
        /// </summary>
        public static Brush SpecialButtonShadow => ThemeKeyToBrush(nameof(SpecialButtonShadow), true);
        /// <summary>
        /// Plain key; the border brush on the next line is a separate resource id,
        /// BKLightSuggestedActionButtonBorder in light mode, and nothing here derives one from the
        /// other.
        /// </summary>
        public static Brush SuggestedActionButtonBackground => ThemeKeyToBrush(nameof(SuggestedActionButtonBackground), false);
        public static Brush SuggestedActionButtonBorder => ThemeKeyToBrush(nameof(SuggestedActionButtonBorder), false);
        public static Brush CriticalActionButtonBorder => ThemeKeyToBrush(nameof(CriticalActionButtonBorder), false);
        public static Brush CriticalActionButtonBackground => ThemeKeyToBrush(nameof(CriticalActionButtonBackground), false);
        public static Brush ButtonBackgroundHover => ThemeKeyToBrush(nameof(ButtonBackgroundHover), false);
        public static Brush ButtonBorder => ThemeKeyToBrush(nameof(ButtonBorder), false);
        public static Brush ButtonText => ThemeKeyToBrush(nameof(ButtonText), false);
        public static Brush ButtonTextToggled => ThemeKeyToBrush(nameof(ButtonTextToggled), false);
        /// <summary>
        /// This property, the two DefaultButton properties after it and DefaultButtonShadow use
        /// color-suffixed keys; light mode with Green, for instance, resolves
        /// BKLightDefaultButtonBackgroundGreen.
        /// </summary>
        public static Brush DefaultButtonBackground => ThemeKeyToBrush(nameof(DefaultButtonBackground), true);
        public static Brush DefaultButtonBackgroundHover => ThemeKeyToBrush(nameof(DefaultButtonBackgroundHover), true);
        public static Brush DefaultButtonBorder => ThemeKeyToBrush(nameof(DefaultButtonBorder), true);
        /// <summary>
        /// Unlike the DefaultButton entries just above, this one passes false, so its key is
        /// BKLightDefaultButtonBorderHover or BKDarkDefaultButtonBorderHover for every theme color.
        /// </summary>
        public static Brush DefaultButtonBorderHover => ThemeKeyToBrush(nameof(DefaultButtonBorderHover), false);
        /// <summary>
        /// Also a plain key, so this brush varies only with dark mode, not with BKApp.ThemeColor.
        /// </summary>
        public static Brush DefaultButtonText => ThemeKeyToBrush(nameof(DefaultButtonText), false);
        public static Brush ButtonShadow => ThemeKeyToBrush(nameof(ButtonShadow), false);
        /// <summary>
        /// Color-suffixed, while ButtonShadow on the line above is not: in light mode with DarkTeal
        /// the two resolve to BKLightDefaultButtonShadowDarkTeal and BKLightButtonShadow.
        /// </summary>
        public static Brush DefaultButtonShadow => ThemeKeyToBrush(nameof(DefaultButtonShadow), true);
        public static Brush DisabledButtonBackground => ThemeKeyToBrush(nameof(DisabledButtonBackground), false);
        public static Brush DisabledButtonBorder => ThemeKeyToBrush(nameof(DisabledButtonBorder), false);
        public static Brush DisabledButtonText => ThemeKeyToBrush(nameof(DisabledButtonText), false);
        public static Brush DropDownButtonBackground => ThemeKeyToBrush(nameof(DropDownButtonBackground), false);
        public static Brush DropDownButtonBackgroundPressed => ThemeKeyToBrush(nameof(DropDownButtonBackgroundPressed), false);
        public static Brush PressedButtonBackground => ThemeKeyToBrush(nameof(PressedButtonBackground), false);
        public static Brush PressedButtonBorder => ThemeKeyToBrush(nameof(PressedButtonBorder), false);
        public static Brush PressedButtonText => ThemeKeyToBrush(nameof(PressedButtonText), false);
        public static Brush ToggledButtonBorder => ThemeKeyToBrush(nameof(ToggledButtonBorder), false);
        public static Brush ToggledButtonBackground => ThemeKeyToBrush(nameof(ToggledButtonBackground), false);
        public static Brush InvertedToggledButtonBorder => ThemeKeyToBrush(nameof(InvertedToggledButtonBorder), false);
        public static Brush InvertedToggledButtonBackground => ThemeKeyToBrush(nameof(InvertedToggledButtonBackground), false);
        /// <summary>
        /// Plain key; in dark mode it resolves BKDarkCenteredSeparator, and a missing resource
        /// throws from this getter instead of returning a fallback brush.
        /// </summary>
        public static Brush CenteredSeparator => ThemeKeyToBrush(nameof(CenteredSeparator), false);
        public static Brush CheckBoxBackground => ThemeKeyToBrush(nameof(CheckBoxBackground), false);
        public static Brush CheckBoxBorder => ThemeKeyToBrush(nameof(CheckBoxBorder), false);
        public static Brush CheckBoxBackgroundSelected => ThemeKeyToBrush(nameof(CheckBoxBackgroundSelected), false);
        public static Brush CheckBoxBorderSelected => ThemeKeyToBrush(nameof(CheckBoxBorderSelected), false);
        /// <summary>
        /// The Icon group and its inverted variants are plain keys. Each Alpha entry is a separate
        /// resource id, such as BKDarkIconAlpha30, not a value computed from Icon in this class.
        /// </summary>
        public static Brush Icon => ThemeKeyToBrush(nameof(Icon), false);
        public static Brush IconAlpha5 => ThemeKeyToBrush(nameof(IconAlpha5), false);
        public static Brush IconAlpha10 => ThemeKeyToBrush(nameof(IconAlpha10), false);
        public static Brush IconAlpha30 => ThemeKeyToBrush(nameof(IconAlpha30), false);
        public static Brush IconAlpha50 => ThemeKeyToBrush(nameof(IconAlpha50), false);
        public static Brush IconInverted => ThemeKeyToBrush(nameof(IconInverted), false);
        public static Brush IconInvertedAlpha5 => ThemeKeyToBrush(nameof(IconInvertedAlpha5), false);
        public static Brush IconInvertedAlpha10 => ThemeKeyToBrush(nameof(IconInvertedAlpha10), false);
        public static Brush IconInvertedAlpha30 => ThemeKeyToBrush(nameof(IconInvertedAlpha30), false);
        public static Brush IconInvertedAlpha50 => ThemeKeyToBrush(nameof(IconInvertedAlpha50), false);
        public static Brush LogoOnWhite => ThemeKeyToBrush(nameof(LogoOnWhite), false);
        public static Brush LogoOnColor => ThemeKeyToBrush(nameof(LogoOnColor), false);
        public static Brush LogoGlobe => ThemeKeyToBrush(nameof(LogoGlobe), false);
        public static Brush LogoText => ThemeKeyToBrush(nameof(LogoText), false);
        public static Brush HyperLinkText => ThemeKeyToBrush(nameof(HyperLinkText), false);
        public static Brush HyperLinkTextHover => ThemeKeyToBrush(nameof(HyperLinkTextHover), false);
        public static Brush HyperLinkTextVisited => ThemeKeyToBrush(nameof(HyperLinkTextVisited), false);
        public static Brush MainMenuButtonBackground => ThemeKeyToBrush(nameof(MainMenuButtonBackground), false);
        public static Brush MainMenuButtonBorder => ThemeKeyToBrush(nameof(MainMenuButtonBorder), false);
        public static Brush MenuItemBackgroundHover => ThemeKeyToBrush(nameof(MenuItemBackgroundHover), false);
        public static Brush MainMenuButtonBackgroundSelected => ThemeKeyToBrush(nameof(MainMenuButtonBackgroundSelected), false);
        public static Brush MainMenuButtonText => ThemeKeyToBrush(nameof(MainMenuButtonText), false);
        public static Brush MainMenuButtonTextSelected => ThemeKeyToBrush(nameof(MainMenuButtonTextSelected), false);
        public static Brush MenuBackground => ThemeKeyToBrush(nameof(MenuBackground), false);
        public static Brush MenuBackgroundHover => ThemeKeyToBrush(nameof(MenuBackgroundHover), false);
        public static Brush MenuBackgroundSeparator => ThemeKeyToBrush(nameof(MenuBackgroundSeparator), false);
        /// <summary>
        /// The only menu brush that passes true; with Aubergine in dark mode the key is
        /// BKDarkOpenMenuBackgroundAubergine, while MenuBackground above stays
        /// BKDarkMenuBackground.
        /// </summary>
        public static Brush OpenMenuBackground => ThemeKeyToBrush(nameof(OpenMenuBackground), true);
        public static Brush OverlayBackground => ThemeKeyToBrush(nameof(OverlayBackground), false);
        public static Brush OverlayText => ThemeKeyToBrush(nameof(OverlayText), false);
        public static Brush Glow => ThemeKeyToBrush(nameof(Glow), false);
        public static Brush GlowInverted => ThemeKeyToBrush(nameof(GlowInverted), false);
        public static Brush GlowCritical => ThemeKeyToBrush(nameof(GlowCritical), false);
        public static Brush OverlayDark => ThemeKeyToBrush(nameof(OverlayDark), false);
        public static Brush OverlayDarken => ThemeKeyToBrush(nameof(OverlayDarken), false);
        public static Brush OverlayLight => ThemeKeyToBrush(nameof(OverlayLight), false);
        public static Brush OverlayLighten => ThemeKeyToBrush(nameof(OverlayLighten), false);
        public static Brush OverlayShadow => ThemeKeyToBrush(nameof(OverlayShadow), false);
        public static Brush PanelPrimary => ThemeKeyToBrush(nameof(PanelPrimary), false);
        public static Brush PanelSecondary => ThemeKeyToBrush(nameof(PanelSecondary), false);
        public static Brush PanelTitle => ThemeKeyToBrush(nameof(PanelTitle), false);
        public static Brush PanelButton => ThemeKeyToBrush(nameof(PanelButton), false);
        public static Brush PanelBorder => ThemeKeyToBrush(nameof(PanelBorder), false);
        public static Brush PanelVerticalBorder => ThemeKeyToBrush(nameof(PanelVerticalBorder), false);
        public static Brush PanelBorderPassive => ThemeKeyToBrush(nameof(PanelBorderPassive), false);
        public static Brush PanelBackground => ThemeKeyToBrush(nameof(PanelBackground), false);
        public static Brush PanelHeaderBackground => ThemeKeyToBrush(nameof(PanelHeaderBackground), false);
        public static Brush TopPanelBackground => ThemeKeyToBrush(nameof(TopPanelBackground), false);
        public static Brush FocusedPanelHeaderBackground => ThemeKeyToBrush(nameof(FocusedPanelHeaderBackground), false);
        public static Brush SidePanelBackground => ThemeKeyToBrush(nameof(SidePanelBackground), false);
        public static Brush SidePanelBackgroundDimmed => ThemeKeyToBrush(nameof(SidePanelBackgroundDimmed), false);
        public static Brush InvertedPanelBackground => ThemeKeyToBrush(nameof(InvertedPanelBackground), false);
        public static Brush InvertedPanelWithToolBarBackground => ThemeKeyToBrush(nameof(InvertedPanelWithToolBarBackground), false);
        public static Brush BottomAlignedSeparator => ThemeKeyToBrush(nameof(BottomAlignedSeparator), false);
        public static Brush InvertedBottomAlignedSeparator => ThemeKeyToBrush(nameof(InvertedBottomAlignedSeparator), false);
        public static Brush ScrollPanelTopButtonBackground => ThemeKeyToBrush(nameof(ScrollPanelTopButtonBackground), false);
        public static Brush ScrollPanelBottomButtonBackground => ThemeKeyToBrush(nameof(ScrollPanelBottomButtonBackground), false);
        public static Brush ScrollPanelLeftButtonBackground => ThemeKeyToBrush(nameof(ScrollPanelLeftButtonBackground), false);
        public static Brush ScrollPanelRightButtonBackground => ThemeKeyToBrush(nameof(ScrollPanelRightButtonBackground), false);
        public static Brush InvertedRightAlignedSeparator => ThemeKeyToBrush(nameof(InvertedRightAlignedSeparator), false);
        public static Brush TopAlignedSeparator => ThemeKeyToBrush(nameof(TopAlignedSeparator), false);
        public static Brush InvertedTopAlignedSeparator => ThemeKeyToBrush(nameof(InvertedTopAlignedSeparator), false);
        /// <summary>
        /// Status brushes resolve per mode only: dark mode gives BKDarkStatusOK,
        /// BKDarkStatusCritical and so on. Property names, StatusIndetermined included, are used
        /// verbatim as resource ids, so the XAML ids must be spelled exactly the same.
        /// </summary>
        public static Brush StatusOK => ThemeKeyToBrush(nameof(StatusOK), false);
        public static Brush StatusIndetermined => ThemeKeyToBrush(nameof(StatusIndetermined), false);
        public static Brush StatusCritical => ThemeKeyToBrush(nameof(StatusCritical), false);
        public static Brush StatusGenerator => ThemeKeyToBrush(nameof(StatusGenerator), false);
        public static Brush StatusBarBackground => ThemeKeyToBrush(nameof(StatusBarBackground), false);
        public static Brush ScrollBarBackground => ThemeKeyToBrush(nameof(ScrollBarBackground), false);
        public static Brush ScrollBarBorder => ThemeKeyToBrush(nameof(ScrollBarBorder), false);
        public static Brush ScrollBarThumb => ThemeKeyToBrush(nameof(ScrollBarThumb), false);
        public static Brush ScrollThumbBorder => ThemeKeyToBrush(nameof(ScrollThumbBorder), false);
        public static Brush ScrollThumbBackground => ThemeKeyToBrush(nameof(ScrollThumbBackground), false);
        public static Brush ScrollThumbBackgroundHover => ThemeKeyToBrush(nameof(ScrollThumbBackgroundHover), false);
        public static Brush InvertedScrollBarBackground => ThemeKeyToBrush(nameof(InvertedScrollBarBackground), false);
        public static Brush InvertedScrollThumbBackground => ThemeKeyToBrush(nameof(InvertedScrollThumbBackground), false);
        public static Brush InvertedScrollThumbBackgroundHover => ThemeKeyToBrush(nameof(InvertedScrollThumbBackgroundHover), false);
        public static Brush ScrollButtonBackgroundHover => ThemeKeyToBrush(nameof(ScrollButtonBackgroundHover), false);
        public static Brush ScrollButtonBackgroundPressed => ThemeKeyToBrush(nameof(ScrollButtonBackgroundPressed), false);
        public static Brush InvertedScrollButtonBackgroundHover => ThemeKeyToBrush(nameof(InvertedScrollButtonBackgroundHover), false);
        public static Brush InvertedScrollButtonBackgroundPressed => ThemeKeyToBrush(nameof(InvertedScrollButtonBackgroundPressed), false);
        public static Brush TabBackground => ThemeKeyToBrush(nameof(TabBackground), false);
        public static Brush TabBackgroundHover => ThemeKeyToBrush(nameof(TabBackgroundHover), false);
        public static Brush TabBackgroundSelected => ThemeKeyToBrush(nameof(TabBackgroundSelected), false);
        public static Brush TabInvertedBackground => ThemeKeyToBrush(nameof(TabInvertedBackground), false);
        public static Brush TabInvertedBackgroundHover => ThemeKeyToBrush(nameof(TabInvertedBackgroundHover), false);
        public static Brush TabInvertedBackgroundSelected => ThemeKeyToBrush(nameof(TabInvertedBackgroundSelected), false);
        public static Brush TabInvertedText => ThemeKeyToBrush(nameof(TabInvertedText), false);
        public static Brush TabInvertedTextHover => ThemeKeyToBrush(nameof(TabInvertedTextHover), false);
        public static Brush TabHeaderEdge => ThemeKeyToBrush(nameof(TabHeaderEdge), false);
        public static Brush TabTaskBackground => ThemeKeyToBrush(nameof(TabTaskBackground), false);
        public static Brush TabTaskBackgroundHover => ThemeKeyToBrush(nameof(TabTaskBackgroundHover), false);
        public static Brush TabTaskBackgroundSelected => ThemeKeyToBrush(nameof(TabTaskBackgroundSelected), false);
        public static Brush TabText => ThemeKeyToBrush(nameof(TabText), false);
        public static Brush TabTextHover => ThemeKeyToBrush(nameof(TabTextHover), false);
        public static Brush TabTextPressed => ThemeKeyToBrush(nameof(TabTextPressed), false);
        public static Brush TabTextSelected => ThemeKeyToBrush(nameof(TabTextSelected), false);
        public static Brush SubTaskTabPanelBackground => ThemeKeyToBrush(nameof(SubTaskTabPanelBackground), false);
        /// <summary>
        /// Table brushes are plain keys. Each getter repeats the full FindResource lookup and
        /// Freeze on every read, so code that reads one repeatedly in a tight loop can hold on to
        /// the returned brush instead.
        /// </summary>
        public static Brush TableBackgroundCellError => ThemeKeyToBrush(nameof(TableBackgroundCellError), false);
        public static Brush TableBackgroundCellFocused => ThemeKeyToBrush(nameof(TableBackgroundCellFocused), false);
        public static Brush TableHeaderSeparator => ThemeKeyToBrush(nameof(TableHeaderSeparator), false);
        public static Brush TableBackgroundHeader => ThemeKeyToBrush(nameof(TableBackgroundHeader), false);
        public static Brush TableBackgroundHeaderHover => ThemeKeyToBrush(nameof(TableBackgroundHeaderHover), false);
        public static Brush TableBackgroundHover => ThemeKeyToBrush(nameof(TableBackgroundHover), false);
        public static Brush TableBackgroundPrimary => ThemeKeyToBrush(nameof(TableBackgroundPrimary), false);
        public static Brush TableBackgroundSecondary => ThemeKeyToBrush(nameof(TableBackgroundSecondary), false);
        public static Brush TableBackgroundSelectedActive => ThemeKeyToBrush(nameof(TableBackgroundSelectedActive), false);
        public static Brush TableBackgroundSelectedInactive => ThemeKeyToBrush(nameof(TableBackgroundSelectedInactive), false);
        public static Brush TableBorderCellError => ThemeKeyToBrush(nameof(TableBorderCellError), false);
        public static Brush TableBorderCellFocused => ThemeKeyToBrush(nameof(TableBorderCellFocused), false);
        public static Brush TableBorderHeader => ThemeKeyToBrush(nameof(TableBorderHeader), false);
        public static Brush TableHeaderSelectedIndicator => ThemeKeyToBrush(nameof(TableHeaderSelectedIndicator), false);
        public static Brush TableHeaderText => ThemeKeyToBrush(nameof(TableHeaderText), false);
        public static Brush TableLines => ThemeKeyToBrush(nameof(TableLines), false);
        public static Brush TableLinesSelected => ThemeKeyToBrush(nameof(TableLinesSelected), false);
        public static Brush TableText => ThemeKeyToBrush(nameof(TableText), false);
        public static Brush TableTextCellError => ThemeKeyToBrush(nameof(TableTextCellError), false);
        public static Brush TableTextEditing => ThemeKeyToBrush(nameof(TableTextEditing), false);
        /// <summary>
        /// The Odd and Even rows are two independent resource ids,
        /// BKLightListViewAlternatingBackgroundOdd and BKLightListViewAlternatingBackgroundEven in
        /// light mode.
        /// </summary>
        public static Brush ListViewAlternatingBackgroundOdd => ThemeKeyToBrush(nameof(ListViewAlternatingBackgroundOdd), false);
        public static Brush ListViewAlternatingBackgroundEven => ThemeKeyToBrush(nameof(ListViewAlternatingBackgroundEven), false);
        public static Brush RowBackground => ThemeKeyToBrush(nameof(RowBackground), false);
        public static Brush RowBackgroundAlternating => ThemeKeyToBrush(nameof(RowBackgroundAlternating), false);
        public static Brush RowBackgroundHover => ThemeKeyToBrush(nameof(RowBackgroundHover), false);
        public static Brush RowBackgroundSelectedLight => ThemeKeyToBrush(nameof(RowBackgroundSelectedLight), false); 
        public static Brush RowBackgroundSelected => ThemeKeyToBrush(nameof(RowBackgroundSelected), false);
        public static Brush RowBackgroundSelectedHover => ThemeKeyToBrush(nameof(RowBackgroundSelectedHover), false);
        public static Brush RowBackgroundSelectedInactive => ThemeKeyToBrush(nameof(RowBackgroundSelectedInactive), false);
        public static Brush RowBackgroundSelectedInactiveHover => ThemeKeyToBrush(nameof(RowBackgroundSelectedInactiveHover), false);
        public static Brush InactiveSelectionBackground => ThemeKeyToBrush(nameof(InactiveSelectionBackground), false);
        public static Brush InactiveSelectionBackgroundHover => ThemeKeyToBrush(nameof(InactiveSelectionBackgroundHover), false);
        public static Brush InactiveSelectionBackgroundText => ThemeKeyToBrush(nameof(InactiveSelectionBackgroundText), false);
        public static Brush InactiveSelectionBorder => ThemeKeyToBrush(nameof(InactiveSelectionBorder), false);
        /// <summary>
        /// Color-suffixed, unlike Text and the other text brushes below: light mode with SytaLin
        /// resolves BKLightHeaderTextSytaLin.
        /// </summary>
        public static Brush HeaderText => ThemeKeyToBrush(nameof(HeaderText), true); 
        /// <summary>
        /// Base text brush with a plain key: BKLightText or BKDarkText, whatever BKApp.ThemeColor
        /// holds.
        /// </summary>
        public static Brush Text => ThemeKeyToBrush(nameof(Text), false);
        public static Brush TextGrey => ThemeKeyToBrush(nameof(TextGrey), false);
        public static Brush TextTitle => ThemeKeyToBrush(nameof(TextTitle), false);
        public static Brush TextSelected => ThemeKeyToBrush(nameof(TextSelected), false);
        public static Brush TextSelectedBackground => ThemeKeyToBrush(nameof(TextSelectedBackground), false);
        public static Brush TextDisabled => ThemeKeyToBrush(nameof(TextDisabled), false);
        public static Brush TextInverted => ThemeKeyToBrush(nameof(TextInverted), false);
        public static Brush TextMissingContent => ThemeKeyToBrush(nameof(TextMissingContent), false);
        public static Brush TextBoxBackground => ThemeKeyToBrush(nameof(TextBoxBackground), false);
        public static Brush TextBoxBackgroundDisabled => ThemeKeyToBrush(nameof(TextBoxBackgroundDisabled), false);
        public static Brush TextBoxBackgroundReadOnly => ThemeKeyToBrush(nameof(TextBoxBackgroundReadOnly), false);
        public static Brush TextBoxBorder => ThemeKeyToBrush(nameof(TextBoxBorder), false);
        public static Brush TextBoxShadow => ThemeKeyToBrush(nameof(TextBoxShadow), false);
        public static Brush TextBoxTextDisabled => ThemeKeyToBrush(nameof(TextBoxTextDisabled), false);
        public static Brush TextSubtitle => ThemeKeyToBrush(nameof(TextSubtitle), false);
        public static Brush TextFootnote => ThemeKeyToBrush(nameof(TextFootnote), false);
        public static Brush TextSplashScreenFooter => ThemeKeyToBrush(nameof(TextSplashScreenFooter), false);
        public static Brush TextSplashScreenFooterInverted => ThemeKeyToBrush(nameof(TextSplashScreenFooterInverted), false);
        public static Brush TextSplashScreenTitle => ThemeKeyToBrush(nameof(TextSplashScreenTitle), false);
        public static Brush TextSplashScreenTitleInverted => ThemeKeyToBrush(nameof(TextSplashScreenTitleInverted), false);
        public static Brush TextSplashScreenSubTitle => ThemeKeyToBrush(nameof(TextSplashScreenSubTitle), false);
        public static Brush TextSplashScreenSubTitleInverted => ThemeKeyToBrush(nameof(TextSplashScreenSubTitleInverted), false);
        /// <summary>
        /// Tooltip brushes come in normal, Disabled and Error variants, each its own resource id; a
        /// missing variant throws from its getter rather than falling back to the normal one.
        /// </summary>
        public static Brush ToolTipBackground => ThemeKeyToBrush(nameof(ToolTipBackground), false);
        public static Brush ToolTipBackgroundDisabled => ThemeKeyToBrush(nameof(ToolTipBackgroundDisabled), false);
        public static Brush ToolTipBackgroundError => ThemeKeyToBrush(nameof(ToolTipBackgroundError), false);
        public static Brush ToolTipBorder => ThemeKeyToBrush(nameof(ToolTipBorder), false);
        public static Brush ToolTipBorderDisabled => ThemeKeyToBrush(nameof(ToolTipBorderDisabled), false);
        public static Brush ToolTipBorderError => ThemeKeyToBrush(nameof(ToolTipBorderError), false);
        public static Brush ToolTipDescription => ThemeKeyToBrush(nameof(ToolTipDescription), false);
        public static Brush ToolTipHeader => ThemeKeyToBrush(nameof(ToolTipHeader), false);
        public static Brush ToolTipHeaderDisabled => ThemeKeyToBrush(nameof(ToolTipHeaderDisabled), false);
        public static Brush ToolTipHeaderError => ThemeKeyToBrush(nameof(ToolTipHeaderError), false);
        public static Brush ToolTipReasonDisabled => ThemeKeyToBrush(nameof(ToolTipReasonDisabled), false);
        public static Brush ToolTipReasonError => ThemeKeyToBrush(nameof(ToolTipReasonError), false);
        public static Brush ToolBarBackground => ThemeKeyToBrush(nameof(ToolBarBackground), false);
        public static Brush ToolBarButtonBackground => ThemeKeyToBrush(nameof(ToolBarButtonBackground), false);
        public static Brush InvertedToolBarButtonBackground => ThemeKeyToBrush(nameof(InvertedToolBarButtonBackground), false);
        public static Brush ToolBarButtonBackgroundHover => ThemeKeyToBrush(nameof(ToolBarButtonBackgroundHover), false);
        public static Brush ToolBarButtonBackgroundPressed => ThemeKeyToBrush(nameof(ToolBarButtonBackgroundPressed), false);
        public static Brush ToolBarButtonBackgroundToggled => ThemeKeyToBrush(nameof(ToolBarButtonBackgroundToggled), false);
        public static Brush ToolBarButtonBackgroundToggledPressed => ThemeKeyToBrush(nameof(ToolBarButtonBackgroundToggledPressed), false);
        public static Brush ToolBarButtonBorder => ThemeKeyToBrush(nameof(ToolBarButtonBorder), false);
        public static Brush ToolBarButtonBorderFocused => ThemeKeyToBrush(nameof(ToolBarButtonBorderFocused), false);
        public static Brush ToolBarButtonSeparator => ThemeKeyToBrush(nameof(ToolBarButtonSeparator), false);
        public static Brush ToolBarButtonShadow => ThemeKeyToBrush(nameof(ToolBarButtonShadow), false);
        public static Brush ToolBarBottomEdge => ThemeKeyToBrush(nameof(ToolBarBottomEdge), false);
        public static Brush FocusedPanelToolBarBottomEdge => ThemeKeyToBrush(nameof(FocusedPanelToolBarBottomEdge), false);
        public static Brush InnerInvertedControlShadow => ThemeKeyToBrush(nameof(InnerInvertedControlShadow), false);
        public static Brush HorizontalSplitter => ThemeKeyToBrush(nameof(HorizontalSplitter), false);
        public static Brush SplitterFocus => ThemeKeyToBrush(nameof(SplitterFocus), false);
        public static Brush RightAlignedSeparator => ThemeKeyToBrush(nameof(RightAlignedSeparator), false);
        /// <summary>
        /// Validation error brushes follow the same rule: each Disabled variant is looked up under
        /// its own key, for example BKDarkValidationErrorBackgroundDisabled, and is never derived
        /// from the enabled brush.
        /// </summary>
        public static Brush ValidationErrorBackground => ThemeKeyToBrush(nameof(ValidationErrorBackground), false);
        public static Brush ValidationErrorBackgroundDisabled => ThemeKeyToBrush(nameof(ValidationErrorBackgroundDisabled), false);
        public static Brush ValidationErrorBorder => ThemeKeyToBrush(nameof(ValidationErrorBorder), false);
        public static Brush ValidationErrorBorderDisabled => ThemeKeyToBrush(nameof(ValidationErrorBorderDisabled), false);
        public static Brush ValidationErrorFocus => ThemeKeyToBrush(nameof(ValidationErrorFocus), false);
        public static Brush ValidationErrorIcon => ThemeKeyToBrush(nameof(ValidationErrorIcon), false);
        public static Brush ValidationErrorText => ThemeKeyToBrush(nameof(ValidationErrorText), false);
        public static Brush ValidationErrorTextDisabled => ThemeKeyToBrush(nameof(ValidationErrorTextDisabled), false);
        public static Brush BackgroundSelected => ThemeKeyToBrush(nameof(BackgroundSelected), false);
        public static Brush BackgroundSelectedFocused => ThemeKeyToBrush(nameof(BackgroundSelectedFocused), false);
        public static Brush DialogBackground => ThemeKeyToBrush(nameof(DialogBackground), false);
        public static Brush DialogExBackground => ThemeKeyToBrush(nameof(DialogExBackground), false);
        public static Brush DialogBorder => ThemeKeyToBrush(nameof(DialogBorder), false);
        public static Brush DialogContent => ThemeKeyToBrush(nameof(DialogContent), false);
        public static Brush DialogTitle => ThemeKeyToBrush(nameof(DialogTitle), false);
        public static Brush DialogTitleEmphasized => ThemeKeyToBrush(nameof(DialogTitleEmphasized), false);
        public static Brush KeyboardFocus => ThemeKeyToBrush(nameof(KeyboardFocus), false);
        public static Brush WindowContentBackground => ThemeKeyToBrush(nameof(WindowContentBackground), false);
        public static Brush MainWindowBackground => ThemeKeyToBrush(nameof(MainWindowBackground), false);
        /// <summary>
        /// WindowBackground, WindowBorder and WindowHeaderBackground all take the color suffix,
        /// while MainWindowBackground and WindowContentBackground just above use plain keys.
        /// </summary>
        public static Brush WindowBackground => ThemeKeyToBrush(nameof(WindowBackground), true);
        public static Brush WindowBorder => ThemeKeyToBrush(nameof(WindowBorder), true);
        public static Brush WindowHeaderBackground => ThemeKeyToBrush(nameof(WindowHeaderBackground), true);
        public static Brush MainWindowHeaderEdge => ThemeKeyToBrush(nameof(MainWindowHeaderEdge), false);
        public static Brush MainInvertedWindowHeaderEdge => ThemeKeyToBrush(nameof(MainInvertedWindowHeaderEdge), false);
        public static Brush MainMenuTopEdge => ThemeKeyToBrush(nameof(MainMenuTopEdge), false);
        public static Brush WindowButtonBackground => ThemeKeyToBrush(nameof(WindowButtonBackground), false);
        public static Brush WindowButtonBackgroundInverted => ThemeKeyToBrush(nameof(WindowButtonBackgroundInverted), false);
        public static Brush WindowCloseButtonBackground => ThemeKeyToBrush(nameof(WindowCloseButtonBackground), false);
        public static Brush WindowCloseButtonBackgroundInverted => ThemeKeyToBrush(nameof(WindowCloseButtonBackgroundInverted), false);
        public static Brush WindowOverlayText => ThemeKeyToBrush(nameof(WindowOverlayText), false);
        /// <summary>
        /// WindowTitle is the last color-suffixed property; in dark mode with Teal it resolves
        /// BKDarkWindowTitleTeal, while the window button and overlay brushes around it stay plain.
        /// </summary>
        public static Brush WindowTitle => ThemeKeyToBrush(nameof(WindowTitle), true);
        public static Brush ControlBorder => ThemeKeyToBrush(nameof(ControlBorder), false);
        public static Brush InvertedControlBorder => ThemeKeyToBrush(nameof(InvertedControlBorder), false);
        public static Brush ControlBackground => ThemeKeyToBrush(nameof(ControlBackground), false);
        public static Brush ControlBackgroundAlternating => ThemeKeyToBrush(nameof(ControlBackgroundAlternating), false);
        public static Brush ControlBackgroundDisabled => ThemeKeyToBrush(nameof(ControlBackgroundDisabled), false);
        public static Brush ControlBackgroundInverted => ThemeKeyToBrush(nameof(ControlBackgroundInverted), false);
        public static Brush ControlBackgroundError => ThemeKeyToBrush(nameof(ControlBackgroundError), false);
        public static Brush ControlBackgroundWarning => ThemeKeyToBrush(nameof(ControlBackgroundWarning), false);
        public static Brush ControlInnerShadow => ThemeKeyToBrush(nameof(ControlInnerShadow), false);
        public static Brush ControlInnerShadowError => ThemeKeyToBrush(nameof(ControlInnerShadowError), false);
        public static Brush BackgroundHover => ThemeKeyToBrush(nameof(BackgroundHover), false);
        /// <summary>
        /// The property name is the resource id, so in dark mode this reads BKDarkOxyPlotText and
        /// in light mode BKLightOxyPlotText.
        /// </summary>
        public static Brush OxyPlotText => ThemeKeyToBrush(nameof(OxyPlotText), false);
        public static Brush OxyPlotGridLines => ThemeKeyToBrush(nameof(OxyPlotGridLines), false);
        public static Brush OxyPlotSelectionFill => ThemeKeyToBrush(nameof(OxyPlotSelectionFill), false);
        public static Brush SpectrumColor => ThemeKeyToBrush(nameof(SpectrumColor), false);
        public static Brush FlatProgressBarForeground => ThemeKeyToBrush(nameof(FlatProgressBarForeground), false);
        public static Brush FlatProgressBarBackground => ThemeKeyToBrush(nameof(FlatProgressBarBackground), false);
        public static Brush ProgressBarForeground => ThemeKeyToBrush(nameof(ProgressBarForeground), false);
        public static Brush ProgressBarForegroundPaused => ThemeKeyToBrush(nameof(ProgressBarForegroundPaused), false);
        public static Brush ProgressBarForegroundError => ThemeKeyToBrush(nameof(ProgressBarForegroundError), false);
        public static Brush ProgressBarBackground => ThemeKeyToBrush(nameof(ProgressBarBackground), false);
        public static Brush Wave => ThemeKeyToBrush(nameof(Wave), false);
        public static Brush PropertyGroupBackground => ThemeKeyToBrush(nameof(PropertyGroupBackground), false);
        public static Brush ComboBoxToggleButtonBackgroundHover => ThemeKeyToBrush(nameof(ComboBoxToggleButtonBackgroundHover), false);
        /// <summary>
        /// The name is used verbatim, so the resource must be declared as BKLightFFTSpectrumSerie
        /// and BKDarkFFTSpectrumSerie for this getter to find it.
        /// </summary>
        public static Brush FFTSpectrumSerie => ThemeKeyToBrush(nameof(FFTSpectrumSerie), false);
        public static Brush InformationIcon => ThemeKeyToBrush(nameof(InformationIcon), false);
        /// <summary>
        /// Last property; like most, it resolves per mode only, for example BKDarkInformationText.
        /// </summary>
        public static Brush InformationText => ThemeKeyToBrush(nameof(InformationText), false);

        /// <summary>
        /// Builds the resource id as prefix + ShortID + suffix and fetches it through a
        /// ComponentResourceKey typed on this class. ShortID is the calling property's own name;
        /// hasColorSuffix decides whether the name of the current BKApp.ThemeColor is appended.
        /// Example: dark mode, Teal, ShortID WindowTitle and true give BKDarkWindowTitleTeal; the
        /// same call with false gives BKDarkWindowTitle. Returns Brushes.Black when there is no
        /// Application.
        /// </summary>
        private static Brush ThemeKeyToBrush(string ShortID, bool hasColorSuffix)
        {
            // Application.Current is null when no Application object has been created, in which
            // case the lookup is skipped and the method returns the black fallback.
            var app = Application.Current; 

            if (app != null)
            {
                // Light is the starting prefix; only dark mode replaces it.
                string baseKeyPrefix = "BKLight";
                // Stays empty for plain keys, so the key is just prefix plus ShortID.
                string suffix = "";

                // BKApp.IsInDarkMode is read fresh on each call, so every property read picks up a
                // mode switch at once. When dark mode is off the first branch keeps BKLight; when
                // it is on the second branch sets BKDark.
                if (!BKApp.IsInDarkMode) { baseKeyPrefix = "BKLight"; }
                else if (BKApp.IsInDarkMode) { baseKeyPrefix = "BKDark"; }
                
                // Only properties that pass true reach the color switch; for the others
                // BKApp.ThemeColor is not read at all.
                if (hasColorSuffix)
                {
                    // Each listed enum member maps to its own identifier through nameof, so the
                    // suffix text matches the enum name exactly; renaming an enum member changes
                    // the resource ids requested here.
                    switch (BKApp.ThemeColor)
                    {
                        case BKThemeColor.Aubergine:
                            suffix = nameof(BKThemeColor.Aubergine);
                            break;

                        case BKThemeColor.Coral:
                            suffix = nameof(BKThemeColor.Coral);
                            break;

                        case BKThemeColor.DarkBlue:
                            suffix = nameof(BKThemeColor.DarkBlue);
                            break;

                        case BKThemeColor.DarkTeal:
                            suffix = nameof(BKThemeColor.DarkTeal);
                            break;

                        case BKThemeColor.Green:
                            suffix = nameof(BKThemeColor.Green);
                            break;

                        case BKThemeColor.GreenDark:
                            suffix = nameof(BKThemeColor.GreenDark);
                            break;

                        case BKThemeColor.SytaLin:
                            suffix = nameof(BKThemeColor.SytaLin);
                            break;

                        case BKThemeColor.LighterTeal:
                            suffix = nameof(BKThemeColor.LighterTeal);
                            break;

                        case BKThemeColor.Teal:
                            suffix = nameof(BKThemeColor.Teal);
                            break;

                        // A BKThemeColor value without a case above gets the literal suffix
                        // NoThemeUsed, so a resource such as BKLightWindowTitleNoThemeUsed must
                        // exist for that lookup to succeed.
                        default:
                            suffix = "NoThemeUsed";
                            break;

                    }
                }

                // Worked example: ShortID DefaultButtonBorder with suffix Green in light mode
                // joins to BKLightDefaultButtonBorderGreen; with an empty suffix it is
                // BKLightDefaultButtonBorder.
                string keyName = baseKeyPrefix + ShortID + suffix;

                // FindResource throws ResourceReferenceKeyNotFoundException when the key cannot be
                // found, so a missing themed resource surfaces as an exception from the property
                // getter rather than as a fallback. The cast throws InvalidCastException if the
                // resource found is not a Brush.
                Brush _ColorBrush = ((Brush)app.FindResource(new ComponentResourceKey(typeof(BKThemeBrushes), keyName)));
                // Freeze makes the brush unmodifiable and usable from threads other than the one
                // that created it, and it throws InvalidOperationException if the brush cannot be
                // frozen. If FindResource hands back the instance held in the dictionary, that
                // instance is what becomes frozen.
                _ColorBrush.Freeze();
                // Nothing is cached, so each read of a property repeats the lookup and returns
                // whatever the resources hold at that moment.
                return _ColorBrush;

            }
            // Brushes.Black is a frozen, shared brush, so callers still get a usable value without
            // an Application; no themed key is consulted on this path.
            return Brushes.Black;
        }
        

        /// <summary>
        /// Refreshes string-keyed copies of the themed brushes in Application.Current.Resources.
        /// For each short name it tries the plain mode key first and, only when that key is
        /// missing, the color-suffixed one, then writes whichever is found under the bare short
        /// name. Call it after BKApp.IsInDarkMode or BKApp.ThemeColor changes; the static
        /// properties don't need it because they resolve on every read. Expects Application.Current
        /// to be set.
        /// </summary>
        public static void UpdateThemeBrushes() 
        {
            // Mostly the names of the properties above, plus extra short names with no property of
            // their own, such as Icon80, PopUpWindowBackground or Bottle, which are refreshed only
            // through this method. A brush added as a property is not refreshed here unless its
            // name is added to this list too. Each entry is handled independently, so the order
            // only sets the order in which entries are written.
            List<string> shortIDs = new List<string>
            {
                nameof(ButtonBackground),
                nameof(SpecialButtonShadow),
                nameof(SuggestedActionButtonBackground),
                nameof(SuggestedActionButtonBorder),
                nameof(CriticalActionButtonBorder),
                nameof(CriticalActionButtonBackground),
                nameof(ButtonBackgroundHover),
                nameof(ButtonBorder),
                nameof(ButtonText),
                nameof(ButtonTextToggled),
                nameof(DefaultButtonBackground),
                nameof(DefaultButtonBackgroundHover),
                nameof(DefaultButtonBorder),
                nameof(DefaultButtonBorderHover),
                nameof(DefaultButtonText),
                nameof(ButtonShadow),
                nameof(DefaultButtonShadow),
                nameof(DisabledButtonBackground),
                nameof(DisabledButtonBorder),
                nameof(DisabledButtonText),
                nameof(DropDownButtonBackground),
                nameof(DropDownButtonBackgroundPressed),
                nameof(PressedButtonBackground),
                nameof(PressedButtonBorder),
                nameof(PressedButtonText),
                nameof(ToggledButtonBorder),
                nameof(ToggledButtonBackground),
                nameof(InvertedToggledButtonBorder),
                nameof(InvertedToggledButtonBackground),
                nameof(CenteredSeparator),
                "ButtonBorderLight",
                nameof(CheckBoxBackground),
                nameof(CheckBoxBorder),
                nameof(CheckBoxBackgroundSelected),
                nameof(CheckBoxBorderSelected),
                nameof(Icon),
                "Icon80",
                "Icon80Pressed",
                nameof(IconAlpha5),
                nameof(IconAlpha10),
                nameof(IconAlpha30),
                nameof(IconAlpha50),
                nameof(IconInverted),
                nameof(IconInvertedAlpha5),
                nameof(IconInvertedAlpha10),
                nameof(IconInvertedAlpha30),
                nameof(IconInvertedAlpha50),
                nameof(LogoOnWhite),
                nameof(LogoOnColor),
                nameof(LogoGlobe),
                nameof(LogoText),
                nameof(HyperLinkText),
                nameof(HyperLinkTextHover),
                nameof(HyperLinkTextVisited),
                nameof(MainMenuButtonBackground),
                nameof(MainMenuButtonBorder),
                nameof(MenuItemBackgroundHover),
                nameof(MainMenuButtonBackgroundSelected),
                nameof(MainMenuButtonText),
                nameof(MainMenuButtonTextSelected),
                nameof(MenuBackground),
                nameof(MenuBackgroundHover),
                nameof(MenuBackgroundSeparator),
                nameof(OpenMenuBackground),
                nameof(OverlayBackground),
                nameof(OverlayText),
                nameof(Glow),
                nameof(GlowInverted),
                nameof(GlowCritical),
                nameof(OverlayDark),
                nameof(OverlayDarken),
                nameof(OverlayLight),
                nameof(OverlayLighten),
                nameof(OverlayShadow),
                nameof(PanelPrimary),
                nameof(PanelSecondary),
                nameof(PanelTitle),
                nameof(PanelButton),
                nameof(PanelBorder),
                nameof(PanelVerticalBorder),
                nameof(PanelBorderPassive),
                nameof(PanelBackground),
                nameof(TopPanelBackground),
                nameof(FocusedPanelHeaderBackground),
                nameof(PanelHeaderBackground),
                nameof(SidePanelBackground),
                nameof(SidePanelBackgroundDimmed),
                nameof(InvertedPanelBackground),
                nameof(InvertedPanelWithToolBarBackground),
                nameof(BottomAlignedSeparator),
                nameof(InvertedBottomAlignedSeparator),
                nameof(ScrollPanelTopButtonBackground),
                nameof(ScrollPanelBottomButtonBackground),
                nameof(ScrollPanelLeftButtonBackground),
                nameof(ScrollPanelRightButtonBackground),
                nameof(InvertedRightAlignedSeparator),
                nameof(TopAlignedSeparator),
                nameof(InvertedTopAlignedSeparator),
                nameof(StatusOK),
                nameof(StatusIndetermined),
                nameof(StatusCritical),
                nameof(StatusGenerator),
                nameof(StatusBarBackground),
                nameof(ScrollBarBackground),
                nameof(ScrollBarBorder),
                nameof(ScrollBarThumb),
                nameof(ScrollThumbBorder),
                nameof(ScrollThumbBackground),
                nameof(ScrollThumbBackgroundHover),
                nameof(InvertedScrollBarBackground),
                nameof(InvertedScrollThumbBackground),
                nameof(InvertedScrollThumbBackgroundHover),
                nameof(ScrollButtonBackgroundHover),
                nameof(ScrollButtonBackgroundPressed),
                nameof(InvertedScrollButtonBackgroundHover),
                nameof(InvertedScrollButtonBackgroundPressed),
                nameof(TabBackground),
                nameof(TabBackgroundHover),
                nameof(TabBackgroundSelected),
                nameof(TabInvertedBackground),
                nameof(TabInvertedBackgroundHover),
                nameof(TabInvertedBackgroundSelected),
                nameof(TabInvertedText),
                nameof(TabInvertedTextHover),
                nameof(TabHeaderEdge),
                nameof(TabTaskBackground),
                nameof(TabTaskBackgroundHover),
                nameof(TabTaskBackgroundSelected),
                nameof(TabText),
                nameof(TabTextHover),
                nameof(TabTextPressed),
                nameof(TabTextSelected),
                nameof(SubTaskTabPanelBackground),
                nameof(TableBackgroundCellError),
                nameof(TableBackgroundCellFocused),
                nameof(TableHeaderSeparator),
                nameof(TableBackgroundHeader),
                nameof(TableBackgroundHeaderHover),
                nameof(TableBackgroundHover),
                nameof(TableBackgroundPrimary),
                nameof(TableBackgroundSecondary),
                nameof(TableBackgroundSelectedActive),
                nameof(TableBackgroundSelectedInactive),
                nameof(TableBorderCellError),
                nameof(TableBorderCellFocused),
                nameof(TableBorderHeader),
                nameof(TableHeaderSelectedIndicator),
                nameof(TableHeaderText),
                nameof(TableLines),
                nameof(TableLinesSelected),
                nameof(TableText),
                nameof(TableTextCellError),
                nameof(TableTextEditing),
                nameof(ListViewAlternatingBackgroundOdd),
                nameof(ListViewAlternatingBackgroundEven),
                nameof(RowBackground),
                nameof(RowBackgroundHover),
                nameof(RowBackgroundSelectedLight),
                nameof(RowBackgroundSelected),
                nameof(RowBackgroundSelectedHover),
                "RowBackgroundHeader",
                nameof(RowBackgroundSelectedInactive),
                nameof(RowBackgroundSelectedInactiveHover),
                nameof(RowBackgroundAlternating),
                nameof(InactiveSelectionBackground),
                nameof(InactiveSelectionBackgroundHover),
                nameof(InactiveSelectionBackgroundText),
                nameof(InactiveSelectionBorder),
                nameof(HeaderText),
                nameof(Text),
                nameof(TextGrey),
                nameof(TextTitle),
                nameof(TextSelected),
                nameof(TextSelectedBackground),
                nameof(TextDisabled),
                nameof(TextInverted),
                nameof(TextMissingContent),
                nameof(TextBoxBackground),
                nameof(TextBoxBackgroundDisabled),
                nameof(TextBoxBackgroundReadOnly),
                nameof(TextBoxBorder),
                nameof(TextBoxShadow),
                nameof(TextBoxTextDisabled),
                nameof(TextSubtitle),
                nameof(TextFootnote),
                "HeaderTextInverted",
                nameof(TextSplashScreenFooter),
                nameof(TextSplashScreenFooterInverted),
                nameof(TextSplashScreenTitle),
                nameof(TextSplashScreenTitleInverted),
                nameof(TextSplashScreenSubTitle),
                nameof(TextSplashScreenSubTitleInverted),
                nameof(ToolTipBackground),
                nameof(ToolTipBackgroundDisabled),
                nameof(ToolTipBackgroundError),
                nameof(ToolTipBorder),
                nameof(ToolTipBorderDisabled),
                nameof(ToolTipBorderError),
                nameof(ToolTipDescription),
                nameof(ToolTipHeader),
                nameof(ToolTipHeaderDisabled),
                nameof(ToolTipHeaderError),
                nameof(ToolTipReasonDisabled),
                nameof(ToolTipReasonError),
                nameof(ToolBarBackground),
                nameof(ToolBarButtonBackground),
                nameof(InvertedToolBarButtonBackground),
                nameof(ToolBarButtonBackgroundHover),
                nameof(ToolBarButtonBackgroundPressed),
                nameof(ToolBarButtonBackgroundToggled),
                nameof(ToolBarButtonBackgroundToggledPressed),
                nameof(ToolBarButtonBorder),
                nameof(ToolBarButtonBorderFocused),
                nameof(ToolBarButtonSeparator),
                nameof(ToolBarButtonShadow),
                nameof(ToolBarBottomEdge),
                nameof(FocusedPanelToolBarBottomEdge),
                nameof(InnerInvertedControlShadow),
                nameof(HorizontalSplitter),
                nameof(SplitterFocus),
                "VerticalPanelSplitter",
                nameof(RightAlignedSeparator),
                "ToolBarButtonBackgroundCrititcal",
                nameof(ValidationErrorBackground),
                nameof(ValidationErrorBackgroundDisabled),
                nameof(ValidationErrorBorder),
                nameof(ValidationErrorBorderDisabled),
                nameof(ValidationErrorFocus),
                nameof(ValidationErrorIcon),
                nameof(ValidationErrorText),
                nameof(ValidationErrorTextDisabled),
                nameof(BackgroundSelected),
                nameof(BackgroundSelectedFocused),
                nameof(DialogBackground),
                nameof(DialogExBackground),
                nameof(DialogBorder),
                nameof(DialogContent),
                nameof(DialogTitle),
                nameof(DialogTitleEmphasized),
                nameof(KeyboardFocus),
                nameof(WindowContentBackground),
                nameof(MainWindowBackground),
                nameof(WindowBackground),
                nameof(WindowBorder),
                nameof(WindowHeaderBackground),
                nameof(MainWindowHeaderEdge),
                nameof(MainInvertedWindowHeaderEdge),
                nameof(MainMenuTopEdge),
                nameof(WindowButtonBackground),
                nameof(WindowButtonBackgroundInverted),
                nameof(WindowCloseButtonBackground),
                nameof(WindowCloseButtonBackgroundInverted),
                nameof(WindowOverlayText),
                nameof(WindowTitle),
                nameof(ControlBorder),
                "ControlBorderDropShadow",
                nameof(InvertedControlBorder),
                nameof(ControlBackground),
                nameof(ControlBackgroundAlternating),
                nameof(ControlBackgroundDisabled),
                nameof(ControlBackgroundInverted),
                nameof(ControlBackgroundError),
                nameof(ControlBackgroundWarning),
                nameof(ControlInnerShadow),
                nameof(ControlInnerShadowError),
                nameof(BackgroundHover),
                "PopUpWindowBackground",
                "PopUpWindowBackgroundContent",
                "PopUpWindowHeaderBackground",
                "PopUpWindowBackgroundDark",
                nameof(FlatProgressBarForeground),
                nameof(FlatProgressBarBackground),
                nameof(ProgressBarForeground),
                nameof(ProgressBarForegroundPaused),
                nameof(ProgressBarForegroundError),
                nameof(ProgressBarBackground),
                "ComboBoxToggleButtonShadow",
                "ComboBoxToggleButtonBackground",
                nameof(ComboBoxToggleButtonBackgroundHover),
                nameof(Wave),
                nameof(PropertyGroupBackground),
                "Bottle",
                "AppBottleGreen",
                nameof(FFTSpectrumSerie),
                nameof(SpectrumColor),
                nameof(InformationIcon),
                nameof(InformationText),
                nameof(OxyPlotGridLines),
                nameof(OxyPlotText),
                nameof(OxyPlotSelectionFill)
            };

            // Read once for the whole loop and used for every lookup and write below.
            var app = Application.Current;
            // Chosen once per call, so a mode change during the loop is not seen until the next
            // call.
            string basePrefix = (BKApp.IsInDarkMode) ? "BKDark" : "BKLight";
            // Computed from the same condition as basePrefix, so defaultKey and overrideKey name
            // the same resource id, and the presence check below tests the very key that gets
            // copied.
            string overridePrefix = (BKApp.IsInDarkMode) ? "BKDark" : "BKLight";
            
            foreach (string shortKey in shortIDs)
            {
                // First pass uses the plain key: light mode and ButtonText give BKLightButtonText.
                var defaultKey = new ComponentResourceKey(typeof(BKThemeBrushes), basePrefix + shortKey);
                var overrideKey = new ComponentResourceKey(typeof(BKThemeBrushes), overridePrefix + shortKey);
               
                // TryFindResource returns null instead of throwing when the key is absent, which
                // lets the loop go on to the suffixed key without an exception.
                object overrideOuput = app.TryFindResource(overrideKey);

                if (overrideOuput != null )
                {
                    // The key just found equals defaultKey, so this FindResource finds it too. The
                    // indexer adds the short name if absent and replaces it otherwise; replacing
                    // an entry updates DynamicResource references that use the same short-name
                    // key.
                    app.Resources[shortKey] = app.FindResource(defaultKey);
                }
                else
                {
                    // Reached only when the plain key is missing. The suffix is recomputed for
                    // each entry from BKApp.ThemeColor with the same mapping as ThemeKeyToBrush,
                    // so both paths produce the same suffix text.
                    string suffix; 
                    switch (BKApp.ThemeColor)
                    {
                        case BKThemeColor.Aubergine:
                            suffix = nameof(BKThemeColor.Aubergine);
                            break;

                        case BKThemeColor.Coral:
                            suffix = nameof(BKThemeColor.Coral);
                            break;

                        case BKThemeColor.DarkBlue:
                            suffix = nameof(BKThemeColor.DarkBlue);
                            break;

                        case BKThemeColor.DarkTeal:
                            suffix = nameof(BKThemeColor.DarkTeal);
                            break;

                        case BKThemeColor.Green:
                            suffix = nameof(BKThemeColor.Green);
                            break;

                        case BKThemeColor.GreenDark:
                            suffix = nameof(BKThemeColor.GreenDark);
                            break;

                        case BKThemeColor.SytaLin:
                            suffix = nameof(BKThemeColor.SytaLin);
                            break;

                        case BKThemeColor.LighterTeal:
                            suffix = nameof(BKThemeColor.LighterTeal);
                            break;

                        case BKThemeColor.Teal:
                            suffix = nameof(BKThemeColor.Teal);
                            break;

                        // A color with no case gets NoThemeUsed, as on the property path, so the
                        // suffixed lookup becomes, for example, BKDarkBottleNoThemeUsed.
                        default:
                            suffix = "NoThemeUsed";
                            break;

                    }

                    // Second pass: dark mode, Coral and WindowBorder give BKDarkWindowBorderCoral.
                    // When both keys exist the plain one has already won, whereas the properties
                    // choose plain or suffixed by their fixed flag.
                    defaultKey = new ComponentResourceKey(typeof(BKThemeBrushes), basePrefix + shortKey + suffix);
                    overrideKey = new ComponentResourceKey(typeof(BKThemeBrushes), overridePrefix + shortKey + suffix);

                    // Again null when absent, which leads to the no-write case below.
                    overrideOuput = app.TryFindResource(overrideKey);

                    if (overrideOuput != null)
                    {
                        // When neither key exists nothing is written, so any entry already under
                        // the short name, such as one written by an earlier call, stays unchanged.
                        // The stored object is the resource as found; this method does not freeze
                        // it.
                        app.Resources[shortKey] = app.FindResource(defaultKey);
                    }


                }
                
            }
        }
        
       
    }
}
