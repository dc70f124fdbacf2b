/*
 * Finds a descendant by name, trying direct children first, then searching each child's subtree in
 * turn. Returns null if none matches.
 */
using UnityEngine;

public static class SPTransformExtensions {
	public static Transform FindDeepChild( this Transform aParent, string aName )
	{
		Transform result = aParent.Find(aName);
		if (result != null)
			return result;
		foreach(Transform child in aParent)
		{
			result = FindDeepChild(child, aName);
			if (result != null)
				return result;
		}
		return null;
	}
}
