/*
 * Loads the preferences XML file under AppPath on first use and keeps it as one shared
 * XmlDocument. Its Preferences element is read into a PreferencesData on top of built-in defaults.
 * Setting Current writes the new values back into that same document, notifies registered entries
 * when the values differ, and saves the whole document, so other elements under the root are kept.
 * Access to the document and the current data goes through m_lock, and Load runs before either is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace monochrome
{
    // Owns the preferences XML document (user preferences + the Servers list of ServerConfigManager)
    public static class PreferencesManager
    {
        const string m_fileName = "preferences.xml";
        const string m_rootName = "monochrome";
        const string m_preferencesNodeName = "Preferences";

        /// <summary>
        /// Guards m_document and m_current. The loaded document stays in memory for the rest of the
        /// process unless SetPreferencesXML replaces it.
        /// </summary>
        static readonly object m_lock = new object();
        /// <summary>
        /// Null until the first Load; afterwards it has a document element.
        /// </summary>
        static XmlDocument m_document;
        static PreferencesData m_current;
        /// <summary>
        /// Entries told of changed values by the Current setter.
        /// </summary>
        static List<PreferencesNotifyEntry> m_notifyEntries = new List<PreferencesNotifyEntry>();

        // Folder of the preferences file (under Mono: $XDG_CONFIG_HOME or $HOME/.config, + /monochrome); null if unknown
        public static string AppPath
        {
            get
            {
                // An empty ApplicationData path leaves no place for the file, and callers then see
                // null.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(appData))
                    return null;
                return Path.Combine(appData, "monochrome");
            }
        }

        static string FilePath
        {
            get
            {
                string appPath = AppPath;
                return (appPath != null) ? Path.Combine(appPath, m_fileName) : null;
            }
        }

        public static PreferencesData Current
        {
            get
            {
                lock (m_lock)
                {
                    // The file is read on first access; later calls return the cached data.
                    Load();
                    return m_current;
                }
            }
            set
            {
                // The old value is read through the getter, so a first assignment is still
                // compared against what came from disk.
                PreferencesData oldData = Current;
                XmlDocument doc;
                lock (m_lock)
                {
                    m_current = value;
                    // Writes the new values into the Preferences element of the shared document,
                    // which is created if missing.
                    value.Process(new PreferencesIO_Write_XML(OpenPreferencesNode()));
                    doc = m_document;
                }
                // Listeners run outside the lock and only when the values differ. The ToArray copy
                // lets an entry register or unregister while the loop runs.
                if (!SameData(oldData, value))
                {
                    foreach (PreferencesNotifyEntry entry in m_notifyEntries.ToArray())
                        entry.OnPreferencesChanged(value);
                }
                // Saves the document captured inside the lock, after the listeners have run.
                Save(doc);
            }
        }

        public static XmlNode GetPreferencesXMLRoot()
        {
            lock (m_lock)
            {
                Load();
                // Returns the live root node, so changes to it are written by the next Save.
                return m_document.DocumentElement;
            }
        }

        public static void SetPreferencesXML(XmlDocument doc)
        {
            lock (m_lock)
            {
                m_document = doc;
            }
            Save(doc);
        }

        internal static void Register(PreferencesNotifyEntry entry)
        {
            m_notifyEntries.Add(entry);
        }

        internal static void Unregister(PreferencesNotifyEntry entry)
        {
            m_notifyEntries.Remove(entry);
        }

        // Called with m_lock held
        static void Load()
        {
            // Only the first call reads the file.
            if (m_document != null)
                return;

            XmlDocument doc = new XmlDocument();
            string path = FilePath;
            try
            {
                // A missing file, or no known folder, leaves an empty document.
                if (path != null && File.Exists(path))
                    doc.Load(path);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Could not load preferences: " + ex.Message);
                // An unreadable file is copied aside to a .bak file, and the preferences start
                // from an empty document.
                doc = new XmlDocument();
                try { File.Copy(path, path + ".bak", true); } catch { } // the next save writes over the file
            }
            // Makes sure there is a root element, so later lookups and inserts under
            // DocumentElement have a parent.
            if (doc.DocumentElement == null)
                doc.AppendChild(doc.CreateElement(m_rootName));
            m_document = doc;

            // Starts from the defaults and reads the Preferences element over them when it exists;
            // without that element the defaults are used unchanged.
            PreferencesData data = DefaultPreferences();
            XmlNode node = m_document.DocumentElement.SelectSingleNode(m_preferencesNodeName);
            if (node != null)
                data.Process(new PreferencesIO_Read_XML(node));
            m_current = data;
        }

        // Called with m_lock held
        static XmlNode OpenPreferencesNode()
        {
            Load();
            XmlNode root = m_document.DocumentElement;
            XmlNode node = root.SelectSingleNode(m_preferencesNodeName);
            if (node == null)
            {
                node = m_document.CreateElement(m_preferencesNodeName);
                root.AppendChild(node);
            }
            return node;
        }

        static void Save(XmlDocument doc)
        {
            string path = FilePath;
            // Without an ApplicationData folder nothing can be saved, and the caller gets an
            // IOException.
            if (path == null)
                throw new IOException("No folder for the preferences file");
            // The folder may not exist yet on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            lock (m_lock)
            {
                doc.Save(path);
            }
        }

        static bool SameData(PreferencesData v1, PreferencesData v2)
        {
            // Each value is run through Process into its own map, and the two maps are compared.
            PreferencesIO_BuildMap map1 = new PreferencesIO_BuildMap();
            PreferencesIO_BuildMap map2 = new PreferencesIO_BuildMap();
            v1.Process(map1);
            v2.Process(map2);
            return PreferencesIO_BuildMap.Equals(map1, map2);
        }

        static PreferencesData DefaultPreferences()
        {
            PreferencesData ret = new PreferencesData();
            ret.fullName = "monochrome user";
            ret.aliases = "";
            ret.hideMessageTypes = "";
            ret.outgoingMsgSecurity = true;
            ret.timestampFormat = "[HH:mm]";
            ret.displayColors = true;
            ret.displayFormatting = true;
            ret.splitLines = 400;
            ret.ignore = "";
            ret.halfIgnore = "";
            ret.triggerWords = "";
            ret.triggerWordsCaseSensitive = false;
            ret.useIdent = false;
            ret.identName = "monochrome";
            ret.useLogging = true;
            ret.loggingPath = ".\\Logs";
            ret.splitLogsByDays = false;
            ret.loggingTimestampFormat = "[yyyy-MM-dd HH:mm:ss]";
            // The Downloads folder inside the user's profile.
            ret.xferDefaultDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // In the format NetUtils.PortRange.ParseString reads: From 1024, To 5000.
            ret.xferPortRange = "1024-5000";
            ret.xferAAUsers = "";
            ret.xferAAChannels = "";
            ret.awayMessage = "Away";
            ret.partMessage = "";
            ret.kickMessage = "";
            ret.quitMessage = "Leaving";
            ret.fontName = "Segoe UI";
            ret.fontSize = 9;
            ret.colorBackground = ColorDesc.Empty;
            ret.colorText = ColorDesc.Empty;
            return ret;
        }
    }
}
