/*
 * Loads preference values from named text entries that a subclass's ReadEntry supplies, and parses
 * each one into the caller's ref variable. A missing or unparsable entry leaves the variable as it
 * was, except for colours.
 */
using System;

namespace monochrome
{
    abstract class PreferencesIO_Read : IPreferencesIO
    {
        /// <summary>
        /// A null return is treated as an absent entry.
        /// </summary>
        abstract public string ReadEntry(string name);

        public void Process(ref string value, string name)
        {
            string entry = ReadEntry(name);
            if (entry != null)
                value = entry;
        }

        public void Process(ref bool value, string name)
        {
            string entry = ReadEntry(name);
            if (entry != null)
            {
                try
                {
                    // Accepts "True" or "False" in any case, matching what the writer produces.
                    // Other text raises FormatException and keeps the old value.
                    value = Convert.ToBoolean(entry);
                }
                catch (System.FormatException) { }
            }
        }

        public void Process(ref ColorDesc value, string name)
        {
            string entry = ReadEntry(name);
            bool loaded = false;
            if (entry != null && entry != "")
            {
                try
                {
                    value = ColorDesc.FromInt(Convert.ToInt32(entry));
                    loaded = true;
                }
                catch (System.FormatException) { }
            }
            // A colour resets to ColorDesc.Empty when its entry is absent, empty or not an
            // integer, instead of keeping its prior value.
            if (loaded == false)
                value = ColorDesc.Empty;
        }

        public void Process(ref int value, string name)
        {
            string entry = ReadEntry(name);
            if (entry != null)
            {
                try
                {
                    value = Convert.ToInt32(entry);
                }
                catch (System.FormatException) { }
            }
        }
    }
}
