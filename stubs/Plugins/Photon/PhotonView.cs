// Stand-in for Photon PUN (classic): PhotonView and its RPCs within the process. An RPC reaches the
// [PunRPC] methods of that name on the MonoBehaviours of every PhotonView with the same viewID, in the
// next frame, while the process is in a room; Photon.PunBehaviour holds the callbacks PhotonNetwork calls.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute
{
}

public class PhotonMessageInfo
{
	public readonly PhotonPlayer sender;
	public readonly PhotonView photonView;

	internal PhotonMessageInfo(PhotonPlayer sender, PhotonView photonView)
	{
		this.sender = sender;
		this.photonView = photonView;
	}
}

/// <summary>Only named by IPunObservable: nothing is serialised in the process.</summary>
public class PhotonStream
{
}

public class PhotonView : UnityEngine.MonoBehaviour
{
	public int viewID;

	/// <summary>Every view belongs to this process.</summary>
	public bool isMine
	{
		get { return true; }
	}

	public PhotonPlayer owner
	{
		get { return PhotonNetwork.player; }
	}

	/// <summary>All and MasterClient (this process) reach every view with this viewID, Others all but this one.
	/// A method taking a PhotonMessageInfo last gets one.</summary>
	public void RPC(string methodName, PhotonTargets target, params object[] parameters)
	{
		var id = viewID;
		Host.Post(() => {
			if (PhotonNetwork.room == null)
			{
				Debug.LogError("PhotonView: RPC " + methodName + " needs a room");
				return;
			}
			var info = new PhotonMessageInfo(PhotonNetwork.player, this);
			foreach (var view in FindObjectsOfType<PhotonView>().Where(v => v.viewID == id && (target != PhotonTargets.Others || v != this)))
			{
				foreach (var behaviour in view.GetComponents<UnityEngine.MonoBehaviour>())
				{
					var methods = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
						.Where(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), true));
					foreach (var method in methods)
					{
						var types = method.GetParameters().Select(p => p.ParameterType).ToArray();
						var args = types.Length == parameters.Length + 1 && types.Last() == typeof(PhotonMessageInfo)
							? parameters.Concat(new object[] { info }).ToArray() : parameters;
						if (types.Length == args.Length)
							method.Invoke(behaviour, args);
					}
				}
			}
		});
	}
}

namespace Photon
{
	public class MonoBehaviour : UnityEngine.MonoBehaviour
	{
		public PhotonView photonView
		{
			get { return GetComponent<PhotonView>(); }
		}
	}

	/// <summary>The callbacks of PhotonNetwork, overridden by the game.</summary>
	public class PunBehaviour : MonoBehaviour
	{
		public virtual void OnConnectedToMaster() { }
		public virtual void OnFailedToConnectToPhoton(DisconnectCause cause) { }
		public virtual void OnDisconnectedFromPhoton() { }
		public virtual void OnConnectionFail(DisconnectCause cause) { }
		public virtual void OnPhotonCreateRoomFailed(object[] codeAndMsg) { }
		public virtual void OnCreatedRoom() { }
		public virtual void OnPhotonJoinRoomFailed(object[] codeAndMsg) { }
		public virtual void OnJoinedRoom() { }
		public virtual void OnLeftRoom() { }
		public virtual void OnPhotonCustomRoomPropertiesChanged(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
		public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer) { }
	}
}
