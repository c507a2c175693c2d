/*
 * A value tag made of an id and a modification counter. A non-null object gets a fresh id from a
 * static counter, ++ returns a copy with the counter bumped, and Update copies another object's
 * tag, reporting whether it changed. Two tags are equal only when both fields match.
 */
using UnityEngine;
using System;

[SerializeAll]
[SaveGameSerialize]
public struct IgModTag {
	public static readonly IgModTag zero;

	private static ushort nextId = 0;

	private ushort pId;
	private ushort pCounter;

	public ushort id { get { return pId; } }
	public ushort counter { get { return pCounter; } }

	public IgModTag(System.Object obj) {
		// A null object gives id 0, the same as zero. The ushort counter wraps to 0 after 65535
		// ids.
		pId = obj != null ? ++nextId : (ushort)0;
		pCounter = 0;
	}

	public bool Update(IgModTagged obj) {
		if (obj == null) {
			if (pId == 0) {
				return false;
			}

			// Resetting to the zero tag counts as a change only when the tag was not already zero.
			this = new IgModTag();
		} else {
			if (this == obj.ModTag()) {
				return false;
			}

			this = obj.ModTag();
		}

		return true;
	}

	public override bool Equals(object objA) {
		return (objA is IgModTag) ? (this == (IgModTag) objA) : false;
	}

	public override int GetHashCode() {
		// The hash puts the id in the high 16 bits and the counter in the low 16 bits.
		return (pId << 16) | pCounter;
	}

	public static IgModTag operator ++(IgModTag tag) {
		IgModTag tg = tag;
		tg.pCounter++;
		return tg;
	}

	public static bool operator ==(IgModTag tagA, IgModTag tagB) {
		return tagA.pId == tagB.pId && tagA.pCounter == tagB.pCounter;
	}

	public static bool operator !=(IgModTag tagA, IgModTag tagB) {
		return !(tagA == tagB);
	}
}
