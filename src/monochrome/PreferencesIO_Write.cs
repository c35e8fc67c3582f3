/*
 * Turns each preference value into text and passes it to a subclass's WriteEntry under its name,
 * in forms that PreferencesIO_Read parses back.
 */
namespace monochrome
{
    abstract class PreferencesIO_Write : IPreferencesIO
    {
        abstract public void WriteEntry(string name, string value);

        public void Process(ref string value, string name)
        {
            // A null string writes nothing, so a later read keeps the variable's existing value.
            if (value != null)
                WriteEntry(name, value);
        }

        public void Process(ref bool value, string name)
        {
            WriteEntry(name, value.ToString());
        }

        public void Process(ref ColorDesc value, string name)
        {
            if (value.IsEmpty)
                WriteEntry(name, "");
            else
                WriteEntry(name, value.AsInt.ToString());
        }

        public void Process(ref int value, string name)
        {
            WriteEntry(name, value.ToString());
        }
    }
}
