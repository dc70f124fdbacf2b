// Stand-in for the Vuforia SDK: data sets read from their .xml files on disk (the target names of
// their ImageTarget and MultiTarget elements) and the ObjectTracker that activates them.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using UnityEngine;

namespace Vuforia
{
	public class DataSet
	{
		readonly List<Trackable> trackables = new List<Trackable>();

		public string Path { get; private set; }

		public static bool Exists(string path, VuforiaUnity.StorageType storageType)
		{
			return File.Exists(path);
		}

		/// <summary>Reads the target names. Image targets that are parts of a multi target are no
		/// targets of their own.</summary>
		public bool Load(string path, VuforiaUnity.StorageType storageType)
		{
			// The storageType is ignored here and only the .xml is read, while Vuforia also loads
			// the .dat file next to it.
			if (!File.Exists(path))
				return false;
			var doc = new XmlDocument();
			try
			{
				doc.Load(path);
			}
			catch (XmlException e)
			{
				Debug.LogError("Vuforia: cannot read data set " + path + ": " + e.Message);
				return false;
			}
			var parts = new HashSet<string>(doc.GetElementsByTagName("Part").Cast<XmlElement>().Select(e => e.GetAttribute("name")));
			trackables.Clear();
			foreach (XmlElement e in doc.GetElementsByTagName("ImageTarget"))
				if (!parts.Contains(e.GetAttribute("name")))
					trackables.Add(new Trackable(e.GetAttribute("name"), false));
			foreach (XmlElement e in doc.GetElementsByTagName("MultiTarget"))
				trackables.Add(new Trackable(e.GetAttribute("name"), true));
			Path = path;
			return true;
		}

		public bool Contains(Trackable trackable)
		{
			return trackable != null && trackables.Contains(trackable);
		}

		public IEnumerable<Trackable> GetTrackables()
		{
			return trackables.ToArray();
		}
	}

	public abstract class Tracker
	{
		/// <summary>Vuforia starts its trackers with the camera.</summary>
		public bool IsActive { get; private set; } = true;

		public bool Start()
		{
			IsActive = true;
			return true;
		}

		public void Stop()
		{
			IsActive = false;
		}
	}

	public class ObjectTracker : Tracker
	{
		readonly List<DataSet> dataSets = new List<DataSet>();
		readonly List<DataSet> activeDataSets = new List<DataSet>();

		public DataSet CreateDataSet()
		{
			var dataSet = new DataSet();
			dataSets.Add(dataSet);
			return dataSet;
		}

		/// <summary>Creates a TrackableBehaviour GameObject for each target that has none yet.</summary>
		public bool ActivateDataSet(DataSet dataSet)
		{
			if (dataSet == null || dataSet.Path == null || !dataSets.Contains(dataSet))
				return false;
			if (!activeDataSets.Contains(dataSet))
				activeDataSets.Add(dataSet);
			TrackerManager.Instance.GetStateManager().CreateTrackableBehaviours(dataSet);
			return true;
		}

		public bool DeactivateDataSet(DataSet dataSet)
		{
			return activeDataSets.Remove(dataSet);
		}

		public bool DestroyDataSet(DataSet dataSet, bool destroyTrackables)
		{
			// An active data set is deactivated here and then destroyed in the same call, whereas
			// Vuforia refuses to destroy a data set that is still active.
			activeDataSets.Remove(dataSet);
			if (!dataSets.Remove(dataSet))
				return false;
			if (destroyTrackables)
				foreach (var trackable in dataSet.GetTrackables())
					TrackerManager.Instance.GetStateManager().DestroyTrackableBehavioursForTrackable(trackable, true);
			return true;
		}

		public IEnumerable<DataSet> GetDataSets()
		{
			return dataSets.ToArray();
		}

		public IEnumerable<DataSet> GetActiveDataSets()
		{
			return activeDataSets.ToArray();
		}
	}

	public class TrackerManager
	{
		public static TrackerManager Instance { get; } = new TrackerManager();

		readonly ObjectTracker objectTracker = new ObjectTracker();
		readonly StateManager stateManager = new StateManager();

		public T GetTracker<T>() where T : Tracker
		{
			return objectTracker as T;
		}

		public StateManager GetStateManager()
		{
			return stateManager;
		}
	}
}
