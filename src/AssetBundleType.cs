using System;
using Type = System.Type;

/// <summary>
/// AssetBundleの種類
/// </summary>
public enum AssetBundleType
{
	/// <summary>
	/// Undefined is first, so it is the default value 0.
	/// </summary>
	Undefined,
	Dragon,
	Scene,
	NPC,
	Egg
};
