/*
 * Collects every value passed through the IPreferencesIO callbacks into a map keyed by name, so
 * two preference snapshots can be compared value by value with Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace monochrome
{
    class PreferencesIO_BuildMap : IPreferencesIO
    {
        /// <summary>
        /// Holds boxed values; Add throws ArgumentException if the same name is processed twice on
        /// one instance.
        /// </summary>
        private Dictionary<string, object> m_content = new Dictionary<string, object>();

        public void Process(ref string value, string name)
        {
            m_content.Add(name, value);
        }

        public void Process(ref bool value, string name)
        {
            m_content.Add(name, value);
        }

        public void Process(ref ColorDesc value, string name)
        {
            m_content.Add(name, value);
        }

        public void Process(ref int value, string name)
        {
            m_content.Add(name, value);
        }

        /// <summary>
        /// The maps are equal when their counts match and each key of v1 exists in v2 with an
        /// object.Equals-equal value. Equal counts make the one-way key check enough.
        /// </summary>
        public static bool Equals(PreferencesIO_BuildMap v1, PreferencesIO_BuildMap v2)
        {
            if (v1.m_content.Count != v2.m_content.Count)
                return false;

            foreach (string key in v1.m_content.Keys)
            {
                object v1value = null;
                object v2value = null;

                if (!v1.m_content.TryGetValue(key, out v1value) ||
                    !v2.m_content.TryGetValue(key, out v2value))
                    return false;

                if (!object.Equals(v1value, v2value))
                    return false;
            }
            return true;
        }
    }
}
