/*
 * Tracks whether two image markers, one for the top-left corner and one for the bottom-right, are
 * both being tracked at the same moment. The constructor gives each corner id a slot set to null.
 * AddTrackableBehaviour and RemoveTrackableBehaviour fill or clear the slot of a matching marker.
 * Each of those calls then rescans the slots to set isBothCornersDetected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vuforia;

[Serializable]
public class CornerDetection {
    public List<string> imageMarkerIds;
    public List<TrackableBehaviour> trackableBehaviours;
    /// <summary>
    /// Keys are marker ids; a null value means that marker is not currently tracked.
    /// </summary>
    public Dictionary<string, TrackableBehaviour> corners;
    public bool isBothCornersDetected;

    public RectTransform cropRect;

    public string topLeftImageMarkerId;
    public string bottomRightImageMarkerId;
    
    public CornerDetection(string topLeft, string bottomRight)
    {
        corners = new Dictionary<string, TrackableBehaviour>();
        isBothCornersDetected = false;

        topLeftImageMarkerId = topLeft;
        bottomRightImageMarkerId = bottomRight;
        // AddImageId skips null ids and ids already present, so if both ids are equal only one
        // slot exists and a single tracked marker sets the flag.
        AddImageId(topLeft);
        AddImageId(bottomRight);
    }

    public void AddImageId(string imageId) {
        if (imageId != null && corners != null && !corners.ContainsKey(imageId)) {
            corners.Add(imageId, null);
        }
    }

    /// <summary>
    /// Matches TrackableName only against the two ids given to the constructor; ids added later
    /// through AddImageId are never accepted here.
    /// </summary>
    private bool IsValidImageMarker(TrackableBehaviour trackableBehaviour) {
        if (trackableBehaviour != null) {
            if (string.Equals(trackableBehaviour.TrackableName, topLeftImageMarkerId) ||
                string.Equals(trackableBehaviour.TrackableName, bottomRightImageMarkerId)) {
                return true;
            }
        }
        return false;
    }

    public void AddTrackableBehaviour(TrackableBehaviour trackableBehaviour)
    {
        if (IsValidImageMarker(trackableBehaviour))
        {
            corners[trackableBehaviour.TrackableName] = trackableBehaviour;
        }
        // Recomputed even when the behaviour did not match, so the flag always reflects the
        // current slots.
        DetermineBothCornersDetected();
    }

    public void RemoveTrackableBehaviour(TrackableBehaviour trackableBehaviour)
    {
        if (IsValidImageMarker(trackableBehaviour))
        {
            corners[trackableBehaviour.TrackableName] = null;
        }

        DetermineBothCornersDetected();
    }

    private void DetermineBothCornersDetected()
    {
        // Any null slot sets this; with no slots at all it stays false and the corners count as
        // detected.
        bool notBothDetected = false;
        if (corners == null) { return; }
        TrackableBehaviour behaviour;
        foreach (string key in corners.Keys)
        {
            if (corners.TryGetValue(key, out behaviour))
            {
                if (behaviour == null)
                {
                    notBothDetected = true;
                }
            }
        }

        isBothCornersDetected = !notBothDetected;

        if (isBothCornersDetected) {
            Debug.Log("Both corners detected");
        } else {
            Debug.Log("none / only 1 corner detected");
        }
    }
}
