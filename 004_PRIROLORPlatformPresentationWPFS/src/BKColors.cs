/*
 * Supplies a fixed palette of WPF colors as static read-only properties that callers read by name,
 * for example when building brushes or binding from XAML. Each getter builds a new
 * System.Windows.Media.Color from literal channel values on every read, so there is no shared
 * state, and reads in any order or from any thread give the same result. Opaque colors come from
 * Color.FromRgb, which sets alpha to 255, and the few partly transparent ones use Color.FromArgb,
 * where alpha comes first. Grey tones go through one private helper that copies a single byte into
 * all three channels. Many names in different regions hold identical values, but each is its own
 * literal, so editing one leaves its twins unchanged.
 */
using System.Windows.Media;
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Every member is static, so colors are read through the type, as BKColors.AppBlue. Color is a
    /// value type, so a caller that changes channels on the returned struct changes only its own
    /// copy and never the palette.
    /// </summary>
    public class BKColors
    {
        #region "Brand colors"

        /// <summary>
        /// FromRgb fixes alpha at 255, so this is A 255, R 33, G 144, B 204, written #FF2190CC in
        /// WPF hex notation.
        /// </summary>
        public static Color AppBlue { get { return Color.FromRgb(33, 144, 204); } }

        /// <summary>
        /// Holds the same channels as NightBlue in the older set, (0, 55, 90). The two are separate
        /// literals, so both must be edited to keep them equal.
        /// </summary>
        public static Color AppBlueDark { get { return Color.FromRgb(0, 55, 90); } }
        public static Color AppBlueMedium { get { return Color.FromRgb(61, 103, 153); } }

        /// <summary>
        /// Same value as Bottle in the older set, (98, 112, 27). The two are not linked.
        /// </summary>
        public static Color AppBottleGreen { get { return Color.FromRgb(98, 112, 27); } }

        /// <summary>
        /// Same channels as Coral and CoralBackground, (205, 90, 43). All three must be edited to
        /// keep them matching.
        /// </summary>
        public static Color AppCoral { get { return Color.FromRgb(205, 90, 43); } }
        public static Color AppCoralDark { get { return Color.FromRgb(179, 70, 27); } }

        public static Color AppGreen { get { return Color.FromRgb(133, 168, 51); } }

        public static Color AppGreenMedium { get { return Color.FromRgb(106, 153, 0); } }

        public static Color AppGreenDark { get { return Color.FromRgb(88, 128, 0); } }

        /// <summary>
        /// Duplicates LogoBlue, (15, 79, 140).
        /// </summary>
        public static Color AppLogoBlue { get { return Color.FromRgb(15, 79, 140); } }

        public static Color AppMarshGreen { get { return Color.FromRgb(179, 171, 4); } }

        public static Color AppPurple { get { return Color.FromRgb(111, 77, 128); } }

        public static Color AppPurpleDark { get { return Color.FromRgb(96, 56, 102); } }

        /// <summary>
        /// Duplicates Orange, (213, 121, 31).
        /// </summary>
        public static Color AppOrange { get { return Color.FromRgb(213, 121, 31); } }
        public static Color AppOrangeDark { get { return Color.FromRgb(209, 105, 37); } }

        /// <summary>
        /// Duplicates Red, (188, 0, 20).
        /// </summary>
        public static Color AppRed { get { return Color.FromRgb(188, 0, 20); } }

        /// <summary>
        /// Duplicates Teal, (122, 157, 155).
        /// </summary>
        public static Color AppTeal { get { return Color.FromRgb(122, 157, 155); } }

        public static Color AppTealDark { get { return Color.FromRgb(31, 89, 86); } }

        public static Color AppTealMedium { get { return Color.FromRgb(77, 140, 137); } }

        /// <summary>
        /// Black at alpha 16 of 255, about 6 percent. Over a white pixel each channel becomes 255 ×
        /// (1 − 16/255) = 239, a faint darkening.
        /// </summary>
        public static Color Shadow { get { return Color.FromArgb(16, 0, 0, 0); } }

        #region "Grey tones"

        /// <summary>
        /// Puts the same byte in red, green and blue, which gives a neutral grey with full alpha.
        /// Because the parameter is a byte, only 0 to 255 can be passed, and the numbered getters
        /// below just supply the byte named in their suffix, so Grey128 is (128, 128, 128).
        /// </summary>
        private static Color GreyTone(byte val) { return Color.FromRgb(val, val, val); }

        /// <summary>
        /// GreyTone(0) yields opaque black, (0, 0, 0, alpha 255).
        /// </summary>
        public static Color Black { get { return GreyTone(0); } }

        /// <summary>
        /// From 16 to 64 the scale steps by 8; from 64 to 224 it steps by 16.
        /// </summary>
        public static Color Grey16 { get { return GreyTone(16); } }

        public static Color Grey24 { get { return GreyTone(24); } }

        public static Color Grey32 { get { return GreyTone(32); } }

        public static Color Grey40 { get { return GreyTone(40); } }

        public static Color Grey48 { get { return GreyTone(48); } }

        public static Color Grey56 { get { return GreyTone(56); } }

        public static Color Grey64 { get { return GreyTone(64); } }

        public static Color Grey80 { get { return GreyTone(80); } }

        public static Color Grey96 { get { return GreyTone(96); } }

        public static Color Grey112 { get { return GreyTone(112); } }

        public static Color Grey128 { get { return GreyTone(128); } }

        public static Color Grey144 { get { return GreyTone(144); } }

        public static Color Grey160 { get { return GreyTone(160); } }

        public static Color Grey176 { get { return GreyTone(176); } }

        public static Color Grey192 { get { return GreyTone(192); } }

        public static Color Grey208 { get { return GreyTone(208); } }

        public static Color Grey224 { get { return GreyTone(224); } }

        /// <summary>
        /// Near white the steps shrink to 8 and then 4 (224, 232, 236, 240, 248), giving finer
        /// control over very light backgrounds.
        /// </summary>
        public static Color Grey232 { get { return GreyTone(232); } }

        public static Color Grey236 { get { return GreyTone(236); } }

        public static Color Grey240 { get { return GreyTone(240); } }

        public static Color Grey248 { get { return GreyTone(248); } }

        /// <summary>
        /// GreyTone(255) is the top of the byte range, opaque white.
        /// </summary>
        public static Color White { get { return GreyTone(255); } }

        #endregion
        
        #region "Colors used in Smiley"

        public static Color Peach { get { return Color.FromRgb(255, 204, 140); } }
        public static Color DarkSand { get { return Color.FromRgb(191, 183, 172); } }

        public static Color Pink { get { return Color.FromRgb(248, 229, 231); } }
        public static Color PinkDark { get { return Color.FromRgb(207, 113, 123); } }

        #endregion

        #endregion

        #region "Smiley colors"
        
        /// <summary>
        /// Same channels as LighterTealBackground, (61, 79, 78).
        /// </summary>
        public static Color DarkBlueGreen { get { return Color.FromRgb(61, 79, 78); } }
        public static Color LightBlueGreen { get { return Color.FromRgb(101, 119, 118); } }

        /// <summary>
        /// In the Aubergine pair, the DarkBackground variant lowers every channel by 20, so (72,
        /// 44, 77) becomes (52, 34, 57). Other pairs lower their channels by different amounts.
        /// </summary>
        public static Color AubergineBackground { get { return Color.FromRgb(72, 44, 77); } }
        public static Color AubergineDarkBackground { get { return Color.FromRgb(52, 34, 57); } }

        /// <summary>
        /// Equal to AppCoral and Coral. CoralDarkBackground (175, 70, 33) differs from AppCoralDark
        /// (179, 70, 27).
        /// </summary>
        public static Color CoralBackground { get { return Color.FromRgb(205, 90, 43); } }
        public static Color CoralDarkBackground { get { return Color.FromRgb(175, 70, 33); } }

        /// <summary>
        /// DarkTealBorder holds this same value, as do the Background/Border pairs for DarkBlue,
        /// Green and GreenDark further down.
        /// </summary>
        public static Color DarkTealBackground { get { return Color.FromRgb(10, 51, 49); } }
        public static Color DarkTealDarkBackground { get { return Color.FromRgb(1, 41, 39); } }

        public static Color DarkBlueBackground { get { return Color.FromRgb(28, 80, 115); } }
        public static Color DarkBlueDarkBackground { get { return Color.FromRgb(1, 55, 91); } }

        public static Color GreenBackground { get { return Color.FromRgb(110, 139, 42); } }
        public static Color DarkGreenBackground { get { return Color.FromRgb(80, 109, 30); } }

        /// <summary>
        /// GreenDarkBackground is a different color from DarkGreenBackground; the word order in the
        /// name decides which one is used.
        /// </summary>
        public static Color GreenDarkBackground { get { return Color.FromRgb(112, 130, 62); } }
        public static Color DarkGreenDarkBackground { get { return Color.FromRgb(73, 93, 28); } }

        public static Color TealBackground { get { return Color.FromRgb(47, 79, 76); } }
        public static Color TealDarkBackground { get { return Color.FromRgb(31, 39, 39); } }

        public static Color LighterTealBackground { get { return Color.FromRgb(61, 79, 78); } }
        public static Color LighterTealDarkBackground { get { return Color.FromRgb(41, 59, 58); } }

        public static Color VIGradeBackground { get { return Color.FromRgb(153, 46, 49); } }
        public static Color VIGradeDarkBackground { get { return Color.FromRgb(133, 36, 39); } }

        /// <summary>
        /// Most borders reuse their background's channels, except Aubergine, Coral, Teal and
        /// LighterTeal, which get their own values.
        /// </summary>
        public static Color AubergineBorder { get { return Color.FromRgb(44, 26, 47); } }

        public static Color CoralBorder { get { return Color.FromRgb(153, 67, 32); } }

        public static Color DarkTealBorder { get { return Color.FromRgb(10, 51, 49); } }

        public static Color DarkBlueBorder { get { return Color.FromRgb(28, 80, 115); } }

        public static Color GreenBorder { get { return Color.FromRgb(110, 139, 42); } }

        public static Color GreenDarkBorder { get { return Color.FromRgb(112, 130, 62); } }

        public static Color TealBorder { get { return Color.FromRgb(66, 102, 99); } }
        public static Color LighterTealBorder { get { return Color.FromRgb(76, 112, 109); } }

        public static Color VIGradeBorder { get { return Color.FromRgb(170, 31, 35); } }

        public static Color DarkTealIcon { get { return Color.FromRgb(0, 71, 68); } }

        public static Color DarkTealAccent { get { return Color.FromRgb(102, 204, 199); } }

        /// <summary>
        /// These greys repeat the tone scale: Antracit equals Grey32, GrayDark Grey64, GrayMedium
        /// Grey192, BorderGray Grey232 and PanelGray Grey248. They are written out with FromRgb
        /// rather than through GreyTone.
        /// </summary>
        public static Color Antracit { get { return Color.FromRgb(32, 32, 32); } }
        public static Color GrayDark { get { return Color.FromRgb(64, 64, 64); } }
        public static Color GrayMedium { get { return Color.FromRgb(192, 192, 192); } }
        public static Color GrayVeryLight { get { return Color.FromRgb(244, 244, 244); } }
        public static Color BorderGray { get { return Color.FromRgb(232, 232, 232); } }
        public static Color PanelGray { get { return Color.FromRgb(248, 248, 248); } }

        #endregion
        
        #region "Old PRIROLOR colors"

        /// <summary>
        /// The older set starts here, and several of its entries equal brand or Smiley colors
        /// above. Changing either copy does not update the other.
        /// </summary>
        public static Color BrandDarkGreen { get { return Color.FromRgb(68, 81, 75); } }
        /// <summary>
        /// BrandDarkGreen's RGB at alpha 10 of 255, about 4 percent, which leaves only a slight
        /// green tint over whatever lies beneath.
        /// </summary>
        public static Color TransparentBrandDarkGreen { get { return Color.FromArgb(10, 68, 81, 75); } }
        public static Color BrandDarkGreenDark { get { return Color.FromRgb(51, 61, 56); } }

        public static Color BrandGreen { get { return Color.FromRgb(204, 222, 204); } }
        public static Color BrandGreenDark { get { return Color.FromRgb(195, 212, 195); } }
        public static Color BrandGreenLight { get { return Color.FromRgb(228, 242, 231); } }
        public static Color BrandGreenMediumLight { get { return Color.FromRgb(214, 229, 214); } }
        /// <summary>
        /// Alpha 128 is about 50 percent, so this pale green is half blended with the content
        /// behind it.
        /// </summary>
        public static Color BrandGreenShadow { get { return Color.FromArgb(128, 235, 245, 235); } }
        public static Color BrandGreenSuperLight { get { return Color.FromRgb(247, 251, 247); } }
        public static Color BrandGreenVeryLight { get { return Color.FromRgb(242, 247, 242); } }
        public static Color BrandGreenVeryLightDark { get { return Color.FromRgb(242, 247, 242); } }
        public static Color LightSoftGreen { get { return Color.FromRgb(209, 226, 209); } }

        public static Color BrandMediumGreen { get { return Color.FromRgb(136, 152, 140); } }
        public static Color BrandMediumGreenDark { get { return Color.FromRgb(102, 116, 107); } }
        public static Color BrandMediumGreenLight { get { return Color.FromRgb(170, 187, 172); } }

        public static Color Bottle { get { return Color.FromRgb(98, 112, 27); } }
        public static Color BottleMedium { get { return Color.FromRgb(98, 113, 49); } }
        public static Color BottleCombi { get { return Color.FromRgb(142, 154, 86); } }
        public static Color BottleDark { get { return Color.FromRgb(86, 97, 23); } }
        public static Color BottleGradient { get { return Color.FromRgb(120, 133, 56); } }

        public static Color Coral { get { return Color.FromRgb(205, 90, 43); } }
        public static Color CoralCombi { get { return Color.FromRgb(216, 149, 103); } }
        public static Color CoralDark { get { return Color.FromRgb(102, 45, 21); } }
        public static Color CoralLight { get { return Color.FromRgb(249, 233, 227); } }
        public static Color CoralSemiTransparent { get { return Color.FromRgb(230, 172, 147); } }

        /// <summary>
        /// Gray (114) is not on the GreyTone scale, while GrayShadow (128) equals Grey128.
        /// </summary>
        public static Color Gray { get { return Color.FromRgb(114, 114, 114); } }
        public static Color GrayShadow { get { return Color.FromRgb(128, 128, 128); } }
        public static Color GrayCombi { get { return Color.FromRgb(163, 164, 163); } }

        /// <summary>
        /// Green and PrimaryGreen are both (146, 185, 56), and GreenCombi equals PrimaryGreenCombi.
        /// </summary>
        public static Color Green { get { return Color.FromRgb(146, 185, 56); } }
        public static Color GreenCombi { get { return Color.FromRgb(181, 205, 115); } }
        public static Color GreenDark { get { return Color.FromRgb(125, 154, 46); } }
        public static Color GreenGradient { get { return Color.FromRgb(129, 161, 49); } }

        public static Color Hope { get { return Color.FromRgb(179, 202, 96); } }
        public static Color HopeCombi { get { return Color.FromRgb(201, 217, 146); } }

        public static Color Ice { get { return Color.FromRgb(178, 199, 191); } }
        public static Color IceCombi { get { return Color.FromRgb(197, 213, 206); } }

        public static Color LightBlue { get { return Color.FromRgb(35, 155, 219); } }
        public static Color LightBlueCombi { get { return Color.FromRgb(112, 180, 225); } }

        /// <summary>
        /// Duplicates AppLogoBlue.
        /// </summary>
        public static Color LogoBlue { get { return Color.FromRgb(15, 79, 140); } }
        public static Color LogoBlueCombi { get { return Color.FromRgb(94, 126, 174); } }
        public static Color LogoBlueGradient { get { return Color.FromRgb(54, 103, 157); } }

        public static Color Marsh { get { return Color.FromRgb(189, 181, 4); } }
        public static Color MarshCombi { get { return Color.FromRgb(208, 202, 100); } }

        public static Color NightBlue { get { return Color.FromRgb(0, 55, 90); } }
        public static Color NightBlueCombi { get { return Color.FromRgb(73, 106, 139); } }

        public static Color Orange { get { return Color.FromRgb(213, 121, 31); } }
        public static Color OrangeCombi { get { return Color.FromRgb(221, 167, 99); } }
        public static Color OrangeDark { get { return Color.FromRgb(175, 95, 25); } }
        /// <summary>
        /// Uses OrangeDark's channels (175, 95, 25) at alpha 26, about 10 percent of 255.
        /// </summary>
        public static Color OrangeTransparent { get { return Color.FromArgb(26, 175, 95, 25); } }

        public static Color PrimaryGreen { get { return Color.FromRgb(146, 185, 56); } }
        public static Color PrimaryGreenCombi { get { return Color.FromRgb(181, 205, 115); } }

        public static Color Purple { get { return Color.FromRgb(143, 84, 152); } }
        public static Color PurpleCombi { get { return Color.FromRgb(172, 142, 186); } }
        public static Color PurpleDark { get { return Color.FromRgb(96, 56, 102); } }
        public static Color PurpleLight { get { return Color.FromRgb(240, 233, 242); } }

        /// <summary>
        /// Same as AppRed. RedDark (168, 0, 18) is a darker red in the same family.
        /// </summary>
        public static Color Red { get { return Color.FromRgb(188, 0, 20); } }
        public static Color RedCombi { get { return Color.FromRgb(201, 112, 81); } }
        public static Color RedDark { get { return Color.FromRgb(168, 0, 18); } }
        public static Color BrightRed { get { return Color.FromRgb(255, 102, 103); } }
        public static Color SmileyRed { get { return Color.FromRgb(180, 59, 42); } }
        public static Color RedVelvet { get { return Color.FromRgb(128, 0, 14); } }
        public static Color RedGradient { get { return Color.FromRgb(223, 48, 57); } }
        public static Color RedStatus { get { return Color.FromRgb(196, 45, 31); } }

        public static Color Sand { get { return Color.FromRgb(202, 174, 122); } }
        public static Color SandCombi { get { return Color.FromRgb(214, 198, 161); } }


        public static Color Sky { get { return Color.FromRgb(120, 162, 212); } }
        public static Color SkyCombi { get { return Color.FromRgb(162, 190, 221); } }

        public static Color SummerYellow { get { return Color.FromRgb(243, 206, 0); } }
        public static Color SummerYellowCombi { get { return Color.FromRgb(241, 217, 109); } }

        public static Color Teal { get { return Color.FromRgb(122, 157, 155); } }
        public static Color TealCombi { get { return Color.FromRgb(160, 186, 182); } }
        public static Color DeepTealGray { get { return Color.FromRgb(77, 95, 94); } }
        public static Color LighterDeepTealGray { get { return Color.FromRgb(137, 155, 154); } }

        public static Color Winter { get { return Color.FromRgb(120, 143, 165); } }
        public static Color WinterCombi { get { return Color.FromRgb(158, 176, 191); } }

        public static Color Yellow { get { return Color.FromRgb(242, 230, 0); } }
        public static Color YellowCombi { get { return Color.FromRgb(240, 236, 147); } }
        public static Color LightYellowCombi { get { return Color.FromRgb(255, 238, 153); } }
        public static Color SmileyYellow { get { return Color.FromRgb(224, 196, 65); } }

        /// <summary>
        /// The suffix is the opacity percent, with alpha about that share of 255: 10 percent gives
        /// 25, 20 percent gives 51, and so on in steps of 25 or 26. The RGB is always black, so
        /// these darken the content beneath them.
        /// </summary>
        public static Color Transparent10 { get { return Color.FromArgb(25, 0, 0, 0); } }
        public static Color Transparent20 { get { return Color.FromArgb(51, 0, 0, 0); } }
        public static Color Transparent30 { get { return Color.FromArgb(77, 0, 0, 0); } }
        public static Color Transparent40 { get { return Color.FromArgb(102, 0, 0, 0); } }
        /// <summary>
        /// Alpha 128 here matches BrandGreenShadow's alpha, but the color is black, not green.
        /// </summary>
        public static Color Transparent50 { get { return Color.FromArgb(128, 0, 0, 0); } }
        public static Color Transparent60 { get { return Color.FromArgb(153, 0, 0, 0); } }
        public static Color Transparent70 { get { return Color.FromArgb(179, 0, 0, 0); } }
        public static Color Transparent80 { get { return Color.FromArgb(204, 0, 0, 0); } }
        /// <summary>
        /// At alpha 230, about 90 percent black, only about a tenth of the content beneath shows
        /// through.
        /// </summary>
        public static Color Transparent90 { get { return Color.FromArgb(230, 0, 0, 0); } }

        #endregion
    }
}
