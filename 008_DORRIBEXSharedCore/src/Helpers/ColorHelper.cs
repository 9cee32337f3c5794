using System.Drawing;

using OxyPlot;

namespace DORRIBEX.Shared.Core.Helpers;

/// <summary>
/// Extension helpers for converting, brightening checks and comparing System.Drawing colours.
/// </summary>
public static class ColorHelper
{
	/// <summary>
	/// Calculates the distance of the given color in 3D where every color channel is a separate dimension.
	/// </summary>
	/// <param name="color">The given color.</param>
	/// <returns>The color distance.</returns>
	public static double WeightedDistanceIn3D(this Color color)
	{
		return WeightedDistanceIn3D(color.R, color.G, color.B);
	}

	/// <summary>
	/// Calculates the distance of the given color in 3D where every color channel is a separate dimension.
	/// </summary>
	/// <param name="r">The red channel.</param>
	/// <param name="g">The green channel.</param>
	/// <param name="b">The blue channel.</param>
	/// <returns>The color distance.</returns>
	private static double WeightedDistanceIn3D(int r, int g, int b)
	{
		// The weights add up to 1.0, so the result runs from 0 for black to 255 for white, since
		// sqrt(255² × 1.0) = 255. Green counts most and blue least, which makes this a
		// perceived-brightness measure.
		return Math.Sqrt((r * r * 0.241) + (g * g * 0.691) + (b * b * 0.068));
	}

	/// <summary>
	/// Alpha is carried over, unlike the band colour methods, which always build opaque colours.
	/// </summary>
	public static OxyColor ToOxyColor(this Color color) => OxyColor.FromArgb(color.A, color.R, color.G, color.B);

	/// <summary>
	/// Changes the alpha value of the given color to the given one.
	/// </summary>
	/// <param name="color">The given color.</param>
	/// <param name="a">The new alpha value.</param>
	/// <returns>A new color object with the given alpha value</returns>
	public static Color ChangeAlphaTo(this Color color, int a)
	{
		// Only alpha changes, and red, green and blue are kept. Color.FromArgb throws when a is
		// outside 0 to 255.
		return Color.FromArgb(a, color);
	}

	/// <summary>
	/// Checks if the given value is the same as another color in the argument.
	/// </summary>
	/// <param name="color2">The second color to compare with.</param>
	public static bool IsColorTheSame(this Color self, Color color2)
	{
		// An empty colour never counts as the same, not even when compared with another empty one.
		if (self.IsEmpty || color2.IsEmpty)
			return false;
		// Only the channel values are compared, so a named colour and an ARGB colour with equal
		// channels count as the same, unlike the == operator.
		if (self.R != color2.R)
			return false;
		if (self.G != color2.G)
			return false;
		if (self.B != color2.B)
			return false;
		if (self.A != color2.A)
			return false;
		return true;
	}
}
