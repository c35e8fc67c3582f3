/*
 * Text styling: one style kind per span, plus bit flags that combine with OR.
 */
using System;

namespace monochrome
{
    public enum TextStyleType
    {
        Plain,
        Gray,
        UserJoin,
        UserPart,
        UserName,
        CustomColor,
        Hyperlink,
    };

    [Flags]
    public enum TextStyleFlags
    {
        Default = 0,
        Bold = 1 << 0,
        Italic = 1 << 1,
        Underline = 1 << 2,
        Inverse = 1 << 3,
        StrikeThrough = 1 << 4,

        /// <summary>
        /// DoNotMerge shares the bitmask with the visual flags at bit 5, value 32.
        /// </summary>
        DoNotMerge = 1 << 5,
    };
}
