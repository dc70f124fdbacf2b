/*
 * Returns the child's existing component of type T, or adds one to its GameObject when none is
 * found.
 */
using UnityEngine;

public static class ComponentExtensions
{
	public static T GetOrAddComponent<T>(this Component child) where T : Component
	{
		var result = child.GetComponent<T>();
		
		if (result == null)
			result = child.gameObject.AddComponent<T>();
		
		return result;
	}
}
