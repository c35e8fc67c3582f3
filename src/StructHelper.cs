using System;
using System.Reflection;

// Various helper methods that have to do with value types (structs).
// Important: Don't use these inside inner loops, these methods are terrible at performance.
//   (One large part of the reason is that they use C#/.NET 'reflection', lol)
internal class StructHelper
{
	// Like Equals(), but compares by content of the fields in the struct, instead of C#'s default, which compares
	//  the references, unless overloaded.
	// Return true if the structs are considered equal, return false otherwise.
	// 'type' has to be the exact right type for both structs, otherwise you're royaly doomed and get undefined
	//  behaviour. (You will only have some type-source code duplication if you leave the type parameter out, though)
	public static bool MemberwiseEquals (object item1, object item2, Type type)
	{
		// Note: This is a reflection loop.
		foreach (FieldInfo info in type.GetFields ())
		{
			// object.Equals copes with nulls on either side, and boxed value fields compare by
			// value.
			if (!object.Equals (info.GetValue (item1), info.GetValue (item2)))
				return false;
		}
		return true;
	}

	// basically copy/paste from above.
	public static bool MemberwiseEquals (object item1, object item2)
	{
		Type type = item1.GetType ();
		// Different runtime types throw instead of returning false.
		if (type != item2.GetType ())
			throw new ArgumentException ();
		return MemberwiseEquals (item1, item2, type);
	}

	public static int MemberwiseGetHash (object obj)
	{
		return MemberwiseGetHash (obj, obj.GetType ());
	}

	public static int MemberwiseGetHash (object obj, Type type)
	{
		// Only public fields take part, because GetFields is called without binding flags.
		int hash = 0;

		// Note: This is a reflection loop.
		foreach (FieldInfo info in type.GetFields ())
		{
			object value = info.GetValue (obj);
			if (value != null)
				hash ^= value.GetHashCode ();
		}
		return hash;
	}
}
