/*
 * Converts HSL to RGB with the piecewise hue-sector formula and picks evenly spaced hues from an
 * integer seed. ColorDesc turns the result into a platform color, and a rough test also tells
 * whether a color is dark.
 */
using System;
using System.Drawing;

namespace monochrome
{
	public class ColorUtils
	{
		// START OF HSL CONVERSION

		public static System.Drawing.Color RandomColor(int seed, double saturation, double luminance)
		{
			return ColorUtils.ColorFromRGB(ColorUtils.RandomColorRGB(seed, saturation, luminance));
		}
		public static bool LooksLikeBlackBackground(System.Drawing.Color col)
		{
			// Each component runs from 0 to 255, so the sum runs from 0 to 765. Only very dark
			// colors count, such as (40, 40, 40), whose sum is 120.
			return col.R + col.G + col.B < 128;
		}
		public static System.Drawing.Color ColorFromRGB(RGB rgb)
		{
			return ColorDesc.FromRGB(rgb).PlatformColor;
		}

		/// Convert HSL to RGB
		public static RGB HSLtoRGB(HSL val)
		{
			RGB result;
			if (val.Saturation == 0d)
			{
				//Achromatic - technically undefined
				result.Red = result.Green = result.Blue = val.Luminance;
			}
			else
			{
				//Chromatic
				double HuePrime = val.Hue * 6d;
				int HueSegment = (int)Math.Floor(HuePrime);
				double HueRemainder = HuePrime - HueSegment;

				double Variable1, Variable2;
				// Variable1 is the largest channel and Variable2 the smallest. Both branches give
				// Variable2 = 2 * Luminance - Variable1; for example, Luminance 0.5 and Saturation
				// 1 give 1 and 0.
				if (val.Luminance < 0.5d)
				{
					Variable1 = (1d + val.Saturation) * val.Luminance;
				}
				else
				{
					Variable1 = val.Luminance + (1d - val.Luminance) * val.Saturation;
				}
				
				if (val.Luminance < 0.5d)
				{
					Variable2 = (1d - val.Saturation) * val.Luminance;
				}
				else
				{
					Variable2 = val.Saturation * ((val.Luminance - 0.5d) * 2d) + (1d - val.Saturation) * val.Luminance;
				}

				// Each sixth of the hue range holds one channel at Variable1 and another at
				// Variable2, and blends the third by HueRemainder. Hue 0.25 lands in segment 1
				// with remainder 0.5. The default case covers segment 5 and any hue outside 0 to
				// below 1.
				switch (HueSegment)
				{
					case 0:
						result.Red = Variable1;
						result.Green = HueRemainder * Variable1 + (1d - HueRemainder) * Variable2;
						result.Blue = Variable2;
						break;
					case 1:
						result.Red = (1d - HueRemainder) * Variable1 + HueRemainder * Variable2;
						result.Green = Variable1;
						result.Blue = Variable2;
						break;
					case 2:
						result.Red = Variable2;
						result.Green = Variable1;
						result.Blue = HueRemainder * Variable1 + (1d - HueRemainder) * Variable2;
						break;
					case 3:
						result.Red = Variable2;
						result.Green = (1d - HueRemainder) * Variable1 + HueRemainder * Variable2;
						result.Blue = Variable1;
						break;
					case 4:
						result.Red = HueRemainder * Variable1 + (1d - HueRemainder) * Variable2;
						result.Green = Variable2;
						result.Blue = Variable1;
						break;
					default:
						result.Red = Variable1;
						result.Green = Variable2;
						result.Blue = (1d - HueRemainder) * Variable1 + HueRemainder * Variable2;
						break;
				}
			}

			return result;
		}

		// END OF HSL CONVERSION

		public static RGB RandomColorRGB(int seed, double saturation, double luminance)
		{
			HSL tempHsl;
			tempHsl.Saturation = saturation;
			tempHsl.Luminance = luminance;
			
			// Only |seed| mod 256 matters, which gives 256 hues from 0 to 255/256; seed 64 gives
			// hue 0.25.
			tempHsl.Hue = ((uint)Math.Abs(seed) % 256) / 256d;
			return ColorUtils.HSLtoRGB(tempHsl);
		}
	}
}
