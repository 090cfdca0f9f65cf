// Stands in for Linearstar.Lavis, which no registry serves: only what Program.cs calls.
using System;
using System.Collections.Generic;

namespace Linearstar.Lavis.Collections
{
	public class InstantEqualityComparer<T> : IEqualityComparer<T>
	{
		readonly Func<T, object> keySelector;

		public InstantEqualityComparer (Func<T, object> keySelector)
		{
			this.keySelector = keySelector;
		}

		public bool Equals (T x, T y)
		{
			return object.Equals (keySelector (x), keySelector (y));
		}

		public int GetHashCode (T obj)
		{
			return keySelector (obj).GetHashCode ();
		}
	}
}
