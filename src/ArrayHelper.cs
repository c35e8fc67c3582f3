using System;
using System.Collections.Generic;

// Various utility methods that have to do with arrays.
internal class ArrayHelper
{
	// Convert some ICollection<T> to a T[]. (lol, it even needs a method)
	// It doesn't do casting or anything, so T can't contain other types.
	// The items retain their order.
	public static T[] Arrayify<T> (ICollection<T> col)
	{
		T[] arr = new T[col.Count];
		int index = 0;
		foreach (T item in col)
		{
			arr [index++] = item;
		}
		return arr;
	}
	
	
	public static String MakeListString (System.Collections.IEnumerable source, string separator, string emptyval)
	{
		bool first = true;
		String s = "";
		foreach (object item in source)
		{
			if (first)
				first = false;
			else
				s += separator;
			s += item.ToString ();
		}
		// If first is still true the loop never ran, so an empty source yields emptyval rather
		// than an empty string.
		if (!first)
			return s;
		return emptyval;
	}
	public static String MakeListString (System.Collections.IEnumerable source)
	{
		// For example {1, 2, 3} gives "1, 2, 3", and an empty source gives "".
		return MakeListString (source, ", ", "");
	}
}
