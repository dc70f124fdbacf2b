/*
 * Declares no members, so adding this component adds no behaviour.
 */
using UnityEngine;

public class AnimationEventHandler : MonoBehaviour 
{	
}
