/*
 * Colour held as three doubles: hue, saturation and luminance.
 */
namespace monochrome
{
    public struct HSL
    {
        public double Hue, Saturation, Luminance;
    }
}
