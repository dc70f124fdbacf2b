/*
 * Component attached to each corner marker. It registers with its TrackableBehaviour, treats the
 * detected, tracked and extended-tracked statuses as found and every other status as lost, and
 * toggles the renderers and colliders of its child objects to match. It records the result in
 * isTracked and forwards the event to the scene's CornerImageMarkerManager.
 */
using UnityEngine;

namespace Vuforia
{
    public class CornerTrackableEventHandler : MonoBehaviour, ITrackableEventHandler
    {
        private TrackableBehaviour mTrackableBehaviour;

        public bool isTracked;
    
        private void Start()
        {
            // If the object has no TrackableBehaviour, nothing is registered and no state changes
            // will arrive.
            mTrackableBehaviour = GetComponent<TrackableBehaviour>();
            if (mTrackableBehaviour)
            {
                mTrackableBehaviour.RegisterTrackableEventHandler(this);
            }
        }
    
        // Update is called once per frame
        void Update()
        {
        
        }
    
        public void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus)
        {
            // Every status outside these three, including a change that keeps a lost status, runs
            // the lost path.
            if (newStatus == TrackableBehaviour.Status.DETECTED ||
                newStatus == TrackableBehaviour.Status.TRACKED ||
                newStatus == TrackableBehaviour.Status.EXTENDED_TRACKED)
            {
                OnTrackingFound();
            }
            else
            {
                OnTrackingLost();
            }
        }
    
        private void OnTrackingFound()
        {
            // Found events are ignored while the Vuforia behaviour is disabled, whereas the lost
            // path below always runs.
            if (VuforiaBehaviour.Instance.enabled)
            {
                // Passing true includes inactive children, so components under disabled objects
                // are toggled too.
                Renderer[] rendererComponents = GetComponentsInChildren<Renderer>(true);
                Collider[] colliderComponents = GetComponentsInChildren<Collider>(true);

                // Enable rendering:
                foreach (var component in rendererComponents)
                {
                    component.enabled = true;
                }

                // Enable colliders:
                foreach (var component in colliderComponents)
                {
                    component.enabled = true;
                }

                isTracked = true;

                var cornerImageMarkerManager = FindObjectOfType<global::CornerImageMarkerManager>();
                if (cornerImageMarkerManager != null)
                {
                    cornerImageMarkerManager.OnTrackingFound(mTrackableBehaviour);
                }
            }
        }
    
        private void OnTrackingLost()
        {
            Renderer[] rendererComponents = GetComponentsInChildren<Renderer>(true);
            Collider[] colliderComponents = GetComponentsInChildren<Collider>(true);

            // Disable rendering:
            foreach (var component in rendererComponents)
            {
                component.enabled = false;
            }

            // Disable colliders:
            foreach (var component in colliderComponents)
            {
                component.enabled = false;
            }
        
            isTracked = false;
        
            // The manager is looked up again on every event, and the call is skipped if none
            // exists in the scene.
            var cornerImageMarkerManager = FindObjectOfType<global::CornerImageMarkerManager>();
            if (cornerImageMarkerManager != null)
            {
                cornerImageMarkerManager.OnTrackingLost(mTrackableBehaviour);
            }
        }
    }
}
