/*
 * Supplies auto-complete strings and channel-type characters by forwarding to a server connection
 * held only weakly, so it returns null or an empty string once that connection is gone.
 */
using System;
using System.Collections.Generic;

namespace monochrome
{
    public class AutoCompleteSource : IAutoCompleteSource
    {
        public WeakReference<ServerConnection>   m_connection;
        public string m_context;

        #region IAutoCompleteSource Members

        /// <summary>
        /// A null result means the connection has been collected; m_context is passed to the
        /// connection unchanged.
        /// </summary>
        public LinkedList<string> GetACStrings()
        {
            ServerConnection conn = null;
            if (m_connection.TryGetTarget(out conn))
            {
                return conn.GetACStringsFor(m_context);
            }
            return null;
        }

        public string GetACChanTypes()
        {
            ServerConnection conn = null;
            if (m_connection.TryGetTarget(out conn))
            {
                return conn.GetACChanTypes();
            }
            return "";
        }

        #endregion
    }
}
