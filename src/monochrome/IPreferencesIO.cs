/*
 * One method per value type; passing by ref lets a single call read and overwrite the caller's
 * field.
 */
namespace monochrome
{
    public interface IPreferencesIO
    {
        void Process(ref string value, string name);
        void Process(ref bool value, string name);
        void Process(ref ColorDesc value, string name);
        void Process(ref int value, string name);
    };
}
