// Stand-in for the Vuforia SDK: lets the project's code run without a camera or tracker. A data set's
// targets become TrackableBehaviour GameObjects when it is activated; a host or test plays the camera
// by calling SetStatus on them, and the registered ITrackableEventHandlers hear the change.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vuforia
{
	public interface ITrackableEventHandler
	{
		void OnTrackableStateChanged(TrackableBehaviour.Status previousStatus, TrackableBehaviour.Status newStatus);
	}

	/// <summary>Only named as a type by the callers.</summary>
	public interface ITrackerEventHandler
	{
	}

	/// <summary>One target of a loaded data set.</summary>
	public class Trackable
	{
		public string Name { get; private set; }
		internal readonly bool isMultiTarget;

		internal Trackable(string name, bool isMultiTarget)
		{
			Name = name;
			this.isMultiTarget = isMultiTarget;
		}
	}

	public abstract class TrackableBehaviour : MonoBehaviour
	{
		public enum Status { NOT_FOUND, UNKNOWN, UNDEFINED, NO_POSE, DETECTED, TRACKED, EXTENDED_TRACKED }

		readonly List<ITrackableEventHandler> handlers = new List<ITrackableEventHandler>();
		internal DataSet dataSet;

		public Trackable Trackable { get; internal set; }
		public string TrackableName { get { return Trackable != null ? Trackable.Name : string.Empty; } }
		public Status CurrentStatus { get; private set; } = Status.UNKNOWN;

		public void RegisterTrackableEventHandler(ITrackableEventHandler handler)
		{
			if (handler != null && !handlers.Contains(handler))
				handlers.Add(handler);
		}

		public bool UnregisterTrackableEventHandler(ITrackableEventHandler handler)
		{
			return handlers.Remove(handler);
		}

		/// <summary>Host/test hook: the camera now sees this target in newStatus. The handlers hear
		/// (previous, new) when the status changes. A target is only found while it, the VuforiaBehaviour
		/// and the ObjectTracker are enabled and its data set is active; losing it always goes through.</summary>
		public void SetStatus(Status newStatus)
		{
			bool found = newStatus == Status.DETECTED || newStatus == Status.TRACKED || newStatus == Status.EXTENDED_TRACKED;
			var tracker = TrackerManager.Instance.GetTracker<ObjectTracker>();
			if (found && !(isActiveAndEnabled && VuforiaBehaviour.Instance.enabled && tracker.IsActive
				&& (dataSet == null || tracker.GetActiveDataSets().Contains(dataSet))))
				return;
			var previous = CurrentStatus;
			if (previous == newStatus)
				return;
			CurrentStatus = newStatus;
			foreach (var handler in handlers.ToArray())
				handler.OnTrackableStateChanged(previous, newStatus);
		}
	}

	public class ImageTargetBehaviour : TrackableBehaviour
	{
	}

	public class MultiTargetBehaviour : TrackableBehaviour
	{
	}

	/// <summary>Keeps the TrackableBehaviours that activating data sets created.</summary>
	public class StateManager
	{
		readonly List<TrackableBehaviour> behaviours = new List<TrackableBehaviour>();

		public IEnumerable<TrackableBehaviour> GetTrackableBehaviours()
		{
			behaviours.RemoveAll(b => b == null);
			return behaviours.ToArray();
		}

		public void DestroyTrackableBehavioursForTrackable(Trackable trackable, bool destroyGameObject)
		{
			foreach (var behaviour in GetTrackableBehaviours())
			{
				if (behaviour.Trackable != trackable)
					continue;
				behaviours.Remove(behaviour);
				if (destroyGameObject)
					Object.Destroy(behaviour.gameObject);
				else
					Object.Destroy(behaviour);
			}
		}

		/// <summary>Gives each target of the data set a GameObject with its behaviour, unless it has one.</summary>
		internal void CreateTrackableBehaviours(DataSet dataSet)
		{
			foreach (var trackable in dataSet.GetTrackables())
			{
				if (GetTrackableBehaviours().Any(b => b.Trackable == trackable))
					continue;
				var go = new GameObject(trackable.Name);
				TrackableBehaviour behaviour = trackable.isMultiTarget
					? (TrackableBehaviour)go.AddComponent<MultiTargetBehaviour>()
					: go.AddComponent<ImageTargetBehaviour>();
				behaviour.Trackable = trackable;
				behaviour.dataSet = dataSet;
				behaviours.Add(behaviour);
			}
		}
	}
}
