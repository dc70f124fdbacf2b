// Stand-in for Photon PUN (classic): an in-process network with no server. All the PunBehaviours of the
// process share one connection. A room lives while the process is in it; each further JoinRoom of that
// room by name is one more player of the process joining it. Operations, callbacks (to every live
// PunBehaviour) and RPCs take effect in the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public static class PhotonNetwork
{
	public static PhotonLogLevel logLevel = PhotonLogLevel.ErrorsOnly;
	public static bool autoJoinLobby = true;

	/// <summary>This process's own player: the master client of the rooms it creates.</summary>
	public static readonly PhotonPlayer player = new PhotonPlayer(1);

	public static bool connected { get; private set; }
	public static Room room { get; private set; }

	/// <summary>The server time in seconds: the game's unscaled time.</summary>
	public static double time
	{
		get { return Time.unscaledTime; }
	}

	public static PhotonPlayer[] playerList
	{
		get { return room != null ? room.players.ToArray() : new[] { player }; }
	}

	public static PhotonPlayer[] otherPlayers
	{
		get { return playerList.Where(p => p != player).ToArray(); }
	}

	public static bool ConnectUsingSettings(string gameVersion)
	{
		Host.Post(() => {
			if (connected)
				return;
			connected = true;
			Send(b => b.OnConnectedToMaster());
		});
		return true;
	}

	public static void Disconnect()
	{
		Host.Post(() => {
			if (!connected)
				return;
			connected = false;
			room = null;
			Send(b => b.OnDisconnectedFromPhoton());
		});
	}

	public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
	{
		Host.Post(() => {
			if (!connected || room != null)
			{
				Send(b => b.OnPhotonCreateRoomFailed(new object[] { (short)-1, connected ? "Already in a room" : "Not connected" }));
				return;
			}
			room = new Room(roomName ?? Guid.NewGuid().ToString("N"), roomOptions != null ? roomOptions.MaxPlayers : (byte)0);
			room.players.Add(player);
			Send(b => b.OnCreatedRoom());
			Send(b => b.OnJoinedRoom());
		});
		return true;
	}

	/// <summary>Joining the room the process is in adds a player: OnJoinedRoom, then
	/// OnPhotonPlayerConnected with the new player.</summary>
	public static bool JoinRoom(string roomName)
	{
		Host.Post(() => {
			string error = !connected ? "Not connected"
				: room == null || room.Name != roomName ? "Game does not exist"
				: !room.IsOpen ? "Game closed"
				: room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers ? "Game full"
				: null;
			if (error != null)
			{
				Send(b => b.OnPhotonJoinRoomFailed(new object[] { (short)-1, error }));
				return;
			}
			var newPlayer = new PhotonPlayer(room.players.Max(p => p.ID) + 1);
			room.players.Add(newPlayer);
			Send(b => b.OnJoinedRoom());
			Send(b => b.OnPhotonPlayerConnected(newPlayer));
		});
		return true;
	}

	public static bool LeaveRoom()
	{
		Host.Post(() => {
			if (room == null)
				return;
			room = null;
			Send(b => b.OnLeftRoom());
		});
		return true;
	}

	/// <summary>The master client (this process's own player) removes another player from the room.</summary>
	public static void CloseConnection(PhotonPlayer kickPlayer)
	{
		Host.Post(() => {
			if (room != null && kickPlayer != player)
				room.players.Remove(kickPlayer);
		});
	}

	internal static void Send(Action<Photon.PunBehaviour> callback)
	{
		foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<Photon.PunBehaviour>())
		{
			try
			{
				callback(behaviour);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}

public class PhotonPlayer
{
	public int ID { get; private set; }

	internal PhotonPlayer(int id)
	{
		ID = id;
	}

	public override string ToString()
	{
		return "#" + ID.ToString("00");
	}
}

public class Room
{
	internal readonly List<PhotonPlayer> players = new List<PhotonPlayer>();

	public string Name { get; private set; }
	public byte MaxPlayers { get; private set; }
	public bool IsOpen { get; set; } = true;
	public Hashtable CustomProperties { get; } = new Hashtable();

	public int PlayerCount
	{
		get { return players.Count; }
	}

	internal Room(string name, byte maxPlayers)
	{
		Name = name;
		MaxPlayers = maxPlayers;
	}

	/// <summary>Every PunBehaviour hears OnPhotonCustomRoomPropertiesChanged with the changed ones.</summary>
	public void SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, bool webForward = false)
	{
		foreach (var entry in propertiesToSet)
			CustomProperties[entry.Key] = entry.Value;
		Host.Post(() => PhotonNetwork.Send(b => b.OnPhotonCustomRoomPropertiesChanged(propertiesToSet)));
	}
}

public class RoomOptions
{
	/// <summary>0: no limit.</summary>
	public byte MaxPlayers;
}

public class TypedLobby
{
}

public enum PhotonTargets { All, Others, MasterClient }

/// <summary>Why a connection failed; the in-process network never fails.</summary>
public enum DisconnectCause
{
}

namespace ExitGames.Client.Photon
{
	/// <summary>Reading a missing key gives null.</summary>
	public class Hashtable : Dictionary<object, object>
	{
		public new object this[object key]
		{
			get
			{
				object value;
				TryGetValue(key, out value);
				return value;
			}
			set { base[key] = value; }
		}
	}
}
