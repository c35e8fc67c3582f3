/*
 * Supplies autocomplete candidate strings and the channel-prefix characters used for matching.
 */
using System.Collections.Generic;

namespace monochrome
{
    public interface IAutoCompleteSource
    {
        LinkedList<string> GetACStrings();
        string GetACChanTypes();
    };
}
