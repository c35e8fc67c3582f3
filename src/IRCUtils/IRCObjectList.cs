/*
 * Keeps names in insertion order, with no two equal under IRC casemapping. Add checks Contains
 * first, and Remove deletes the one match found by the same rule. Each lookup walks the whole
 * list, so its cost grows with Count.
 */
using System.Collections;
using System.Collections.Generic;

namespace IRCUtils
{
	// Ordered set of nick/channel names, compared by IRC case rules (Nicks.Equals)
	public class IRCObjectList : IEnumerable<string>
	{
		private List<string> m_items;

		public IRCObjectList()
		{
			m_items = new List<string>();
		}

		public IRCObjectList(IRCObjectList other)
		{
			m_items = new List<string>(other.m_items);
		}

		public int Count
		{
			get { return m_items.Count; }
		}

		public void Add(string item)
		{
			// The first spelling kept wins, so adding "Alice" after "alice" changes nothing.
			if (!Contains(item))
				m_items.Add(item);
		}

		public void Add(IRCObjectList items)
		{
			foreach (string item in items.m_items)
				Add(item);
		}

		public void Remove(string item)
		{
			int index = m_items.FindIndex(x => Nicks.Equals(x, item));
			if (index >= 0)
				m_items.RemoveAt(index);
		}

		public bool Contains(string item)
		{
			return m_items.Exists(x => Nicks.Equals(x, item));
		}

		public void Clear()
		{
			m_items.Clear();
		}

		public IEnumerator<string> GetEnumerator()
		{
			return m_items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
