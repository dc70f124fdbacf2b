/*
 * Sets up loaded GameObjects: renderer shaders are reassigned by name, and an "audio" array in
 * JSON attributes configures ParticleSoundEffect components on named children.
 */
using UnityEngine;
using SimpleJSON;
public static class SPGameObjectExtensions
{
	public static void ReApplyTexture(this GameObject gameObject)
	{
		Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
		foreach (Renderer renderer in renderers)
		{
			// Looks each shader up again by its own name and reassigns it, inactive children
			// included. Reading renderer.material gives each renderer its own material instance.
			Shader shader = Shader.Find(renderer.material.shader.name);
			renderer.material.shader = shader;
		}
	}

	public static void AddArPopSoundComponents(this GameObject gameObject, JSONNode jsonAttributes)
	{
		if (jsonAttributes == null)
		{
			return;
		}
		
		JSONNode audio = jsonAttributes["audio"];
		if (audio == null)
		{
			return;
		}
		
		if (audio.AsArray == null)
		{
			return;
		}
		
		JSONArray audioArray = audio.AsArray;
		// For each audio entry, the first direct child whose name matches game_object is reused,
		// or else created under this object. A ParticleSoundEffect is added only if missing, and
		// clip_name, is_loop and delay overwrite its fields only when present. Entries without
		// game_object are skipped.
		foreach (JSONNode audioNode in audioArray)
		{
			JSONNode gameObjectNode = audioNode["game_object"];
			if (gameObjectNode == null)
			{
				continue;
			}
			
			GameObject childGo = null;
			foreach (Transform childTransform in gameObject.transform)
			{
				if (childTransform.gameObject.name == gameObjectNode.Value)
				{
					childGo = childTransform.gameObject;
					break;
				}
			}
			
			if (childGo == null)
			{
				childGo = new GameObject(gameObjectNode.Value);
				childGo.transform.SetParent(gameObject.transform);
			}
			ParticleSoundEffect particleSoundEffect = childGo.GetComponent<ParticleSoundEffect>();
			if (particleSoundEffect == null)
			{
				particleSoundEffect = childGo.AddComponent<ParticleSoundEffect>();
			}
			
			JSONNode clipNameNode = audioNode["clip_name"];
			if (clipNameNode != null)
			{
				particleSoundEffect.clipName = clipNameNode.Value;
			}
			
			JSONNode isLoopNode = audioNode["is_loop"];
			if (isLoopNode != null)
			{
				particleSoundEffect.isLoop = isLoopNode.AsBool;
			}
			
			JSONNode delayNode = audioNode["delay"];
			if (delayNode != null)
			{
				particleSoundEffect.delay = delayNode.AsFloat;
			}
		}
	}
}
