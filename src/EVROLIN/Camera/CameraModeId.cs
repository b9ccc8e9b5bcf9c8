/*
 * Identifies one pushed camera-mode entry by a GUID. The default value and a cleared value both
 * hold Guid.Empty and count as empty, while Generate gives a new distinct id. Equality compares
 * the GUIDs. Clear changes the struct in place, so it has to be called on the stored field and not
 * on a copy.
 */
using System;

namespace EVROLIN.Camera {
	[Serializable]
	public struct CameraModeId {
		private Guid guid;

		public static CameraModeId Generate() {
			return new CameraModeId {
				guid = Guid.NewGuid()
			};
		}

		public static bool operator ==(CameraModeId id1, CameraModeId id2) {
			return id1.Equals(id2);
		}

		public static bool operator !=(CameraModeId id1, CameraModeId id2) {
			return !(id1 == id2);
		}

		public readonly bool Equals(CameraModeId otherId) {
			return guid == otherId.guid;
		}
		public override readonly bool Equals(object obj) {
			if (obj == null) {
				return false;
			} else if (obj is CameraModeId) {
				var id = (CameraModeId)obj;
				return this == id;
			} else {
				return false;
			}
		}

		public readonly bool IsEmpty => guid == Guid.Empty;

		public void Clear() {
			guid = Guid.Empty;
		}

		public override int GetHashCode() =>
			guid.GetHashCode();
	}
}
