using System.Collections.Generic;

namespace IRCUtils
{
	// A simple stateful class that can offer suggestions for argument completion (if what the user types is the
	//  beginning of a nickname, complete it wih the next nickname from the channel's member list).
	public class AutoCompleteContext
	{
		/// <summary>
		/// The list is held by reference, so changes made by its owner show up in later
		/// suggestions.
		/// </summary>
		private LinkedList<string> values;
		private LinkedListNode<string> walk;

		public AutoCompleteContext (LinkedList<string> _values)
		{
			values = _values;
		}

		static bool Compare(string input, string test)
		{
			int n = input.Length;
			// Empty input never matches, and input longer than the candidate is rejected first,
			// which keeps Substring in range.
			if (n < 1 || n > test.Length)
				return false;
			return Nicks.Equals (input, test.Substring(0, n));
		}

		/// <summary>
		/// Wraps at either end, so repeated calls cycle through the list.
		/// </summary>
		LinkedListNode<string> CircularNext (LinkedListNode<string> walk, bool reverse)
		{
			if (reverse)
			{
				LinkedListNode<string> prev = walk.Previous;
				if (prev == null)
					prev = values.Last;
				return prev;
			}
			else
			{
				LinkedListNode<string> next = walk.Next;
				if (next == null)
					next = values.First;
				return next;
			}
		}

		// Return the next match starting from the beginning, repeatedly match until loop detected, then return null.
		// Note that a 'match' can sometimes actually be +the same+ as the actual input right now.
		public string Next (string input, bool reverse)
		{
			// walk is null until the first match is found. The first scan starts from the end
			// chosen by reverse.
			if (walk == null)
			{
				// start generating suggestions, from the beginning
				if (reverse)
				{
					walk = values.Last;
					while (walk != null)
					{
						if (Compare(input, walk.Value))
							return walk.Value;
						walk = walk.Previous;
					}
				}
				else
				{
					walk = values.First;
					while (walk != null)
					{
						if (Compare(input, walk.Value))
							return walk.Value;
						walk = walk.Next;
					}
				}
				// With no match walk stays null, so the next call scans from the start again.
				return null;
			}
			else
			{
				LinkedListNode<string> start = walk;
				// Step off the current suggestion first so it isn't offered again at once. The
				// loop stops after one full lap.
				walk = CircularNext (walk, reverse);
				do
				{
					if (Compare(input, walk.Value))
						return walk.Value;
					walk = CircularNext (walk, reverse);
				} while (walk != start);
				return null;
			}
		}
	}
}
