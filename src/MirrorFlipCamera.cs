using UnityEngine;

/// <summary>
/// Runs in edit mode too, so the flip is visible in the Scene and Game views without entering Play
/// mode.
/// </summary>
[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class MirrorFlipCamera : MonoBehaviour
{
	private Camera camera;
	public bool flipHorizontal;

	void Awake()
	{
		camera = GetComponent<Camera>();
	}

	void OnPreCull()
	{
		camera.ResetWorldToCameraMatrix();   // set worldToCameraMatrix to origin
		camera.ResetProjectionMatrix();  // set projectionMatrix to original; camera.projectionMatrix will give you the original matrix afterwards
		Vector3 scale = new Vector3(flipHorizontal ? -1 : 1, 1, 1);
		// A negative X scale mirrors the image, and the reset before it keeps the flip from
		// compounding every frame.
		camera.projectionMatrix = camera.projectionMatrix * Matrix4x4.Scale(scale);
	}

	void OnPreRender()
	{
		// Mirroring reverses triangle winding, so culling is inverted to keep front faces visible.
		GL.invertCulling = flipHorizontal;
	}
		
	void OnPostRender()
	{
		// Restored after rendering so other cameras draw with normal culling.
		GL.invertCulling = false;
	}
}
