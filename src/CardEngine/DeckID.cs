/*
 * A serializable deck identifier wrapping a UniqueId128; equality, hashing and text all defer to
 * that id, so two DeckIDs holding the same id compare equal and act as the same key.
 */
using System;

namespace CardEngine
{
	[Serializable]
	public struct DeckID : ICustomUniqueId
	{
		public UniqueId128 Id { readonly get => id; set => id = value; }
		[UnityEngine.SerializeField]
		private UniqueId128 id;

		public static DeckID Generate()
		{
			return ICustomUniqueId.Generate<DeckID>();
		}
	
		public static bool operator ==(DeckID lhs, DeckID rhs)
		{
			return lhs.id == rhs.id;
		}

		public static bool operator !=(DeckID lhs, DeckID rhs)
		{
			return !(lhs == rhs);
		}
		
		public override readonly bool Equals(object obj)
		{
			if (obj is DeckID id)
				return this == id;
			return false;
		}

		public override readonly int GetHashCode()
		{
			return id.GetHashCode();
		}

		public override readonly string ToString()
		{
			return id.ToString();
		}
	}
}
