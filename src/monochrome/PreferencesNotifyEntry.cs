/*
 * Joins its container, so it is disposed along with it, and registers with PreferencesManager,
 * which calls OnPreferencesChanged with the new data. Dispose unregisters it only on explicit
 * disposal, and a change with no subscribers does nothing.
 */
using System.ComponentModel;

namespace monochrome
{
    // Designer component: raises PreferencesChanged when PreferencesManager.Current is replaced
    public class PreferencesNotifyEntry : Component
    {
        public delegate void PreferencesChangedHandler(PreferencesData newData);

        public event PreferencesChangedHandler PreferencesChanged;

        public PreferencesNotifyEntry(IContainer container)
        {
            container.Add(this);
            PreferencesManager.Register(this);
        }

        internal void OnPreferencesChanged(PreferencesData newData)
        {
            PreferencesChanged?.Invoke(newData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                PreferencesManager.Unregister(this);
            base.Dispose(disposing);
        }
    }
}
