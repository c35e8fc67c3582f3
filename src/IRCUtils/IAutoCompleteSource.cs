/*
 * Declares an interface whose implementers return a linked list of strings and one further string.
 */
using System.Collections.Generic;

namespace IRCUtils
{
	public interface IAutoCompleteSource {
		LinkedList<string> GetACStrings();
		string GetACChanTypes();
	}
}
