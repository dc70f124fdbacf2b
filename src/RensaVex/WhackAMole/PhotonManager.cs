/*
 * Wraps Photon PUN networking for the game: connecting, creating, joining and leaving a room, a
 * hit RPC, and room properties that carry round timing. Public methods start asynchronous Photon
 * operations and record them in the is* flags, and PUN callbacks later clear those flags and set
 * hasJoinedRoom, which is all that ready reports. Results reach other components through four
 * events, each raised only when a handler is attached. ConnectPhoton must come first, then
 * CreateRoom or JoinRoom once connected; BroadcastReady and the hit RPC need a joined room. The
 * global log level and autoJoinLobby are overridden while enabled and restored on disable.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Vuforia;

namespace RensaVex.WhackAMole{
    /// <summary>
    /// SendHitAMoleMessage sends through photonView, so a PhotonView must sit on the same
    /// GameObject.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class PhotonManager : Photon.PunBehaviour {
        public delegate void OnPhotonDisconnected();
        public delegate void OnPlayerJoined(PhotonPlayer player, int totalPlayerCount);
        public delegate void OnGameGetReady(float countdownStartTime, float startTime, float endTime);
        /// <summary>
        /// The parameters follow the order of the hit RPC arguments, and ClientHitAMole passes them
        /// straight through.
        /// </summary>
        public delegate void OnMoleHit(string displayName, string brandId, string username, int score);
       public event OnPhotonDisconnected onPhotonDisconnected;
        public event OnPlayerJoined onPlayerJoined;
        public event OnGameGetReady onGameGetReady;
        public event OnMoleHit onMoleHit;

        /// <summary>
        /// Saved in OnEnable so that OnDisable can put back the global PhotonNetwork settings this
        /// component changes.
        /// </summary>
        PhotonLogLevel originalLogLevel;
        bool originalAutoJoinLobby;

        PhotonLogLevel loglevel = PhotonLogLevel.Full;

        public bool isConnecting { get; private set; }
        public bool isDisconnecting { get; private set; }
        public bool isCreatingRoom { get; private set; }
        public bool isJoiningRoom { get; private set; }
        public bool hasJoinedRoom { get; private set; }

        public bool connected {
            get {
                return PhotonNetwork.connected;
            }
        }

        /// <summary>
        /// Photon's synchronised server time in seconds, narrowed from double to float to match the
        /// float timing values that BroadcastReady sends.
        /// </summary>
        public float time {
            get {
                return (float)PhotonNetwork.time;
            }
        }

        public bool ready {
            get {
                return hasJoinedRoom;
            }
        }

        /// <summary>
        /// Turning off autoJoinLobby makes a connection stop at the master server, so
        /// OnConnectedToMaster fires and room calls can follow without joining a lobby first.
        /// </summary>
        void OnEnable() {
            isConnecting = false;
            isDisconnecting = false;
            isCreatingRoom = false;
            hasJoinedRoom = false;

            originalLogLevel = PhotonNetwork.logLevel;
            PhotonNetwork.logLevel = loglevel;
            originalAutoJoinLobby = PhotonNetwork.autoJoinLobby;
            PhotonNetwork.autoJoinLobby = false;
        }

        void OnDisable() {
            PhotonNetwork.logLevel = originalLogLevel;
            PhotonNetwork.autoJoinLobby = originalAutoJoinLobby;
        }

        /// <summary>
        /// Does nothing if already connected or if an attempt is in flight; isConnecting is cleared
        /// by OnConnectedToMaster or by a failure or disconnect callback.
        /// </summary>
        public void ConnectPhoton() {
            if (connected)
                return;
            if (isConnecting)
                return;

            isConnecting = true;
            // PUN keeps clients that connect with different version strings apart, so every build
            // that must share rooms needs the same Config.gameVersion.
            PhotonNetwork.ConnectUsingSettings(Config.gameVersion);
        }

        public void DisconnectPhoton() {
            isDisconnecting = true;
            PhotonNetwork.Disconnect();
        }

        override public void OnConnectedToMaster() {
            Debug.Log("Connected! ");
            isConnecting = false;
        }

        override public void OnFailedToConnectToPhoton(DisconnectCause cause) {
            Debug.Log("failed to connect to photon: " + cause);
            isConnecting = false;
            isDisconnecting = false;
        }

        /// <summary>
        /// Resets every flag so that a later ConnectPhoton starts from a clean state, then notifies
        /// listeners.
        /// </summary>
        override public void OnDisconnectedFromPhoton() {
            Debug.Log("Disconnected from photon. ");
            isJoiningRoom = false;
            isCreatingRoom = false;
            hasJoinedRoom = false;
            isConnecting = false;
            isDisconnecting = false;

            if (onPhotonDisconnected != null)
                onPhotonDisconnected();
        }

        /// <summary>
        /// Clears the same flags as OnDisconnectedFromPhoton but raises no event.
        /// </summary>
        override public void OnConnectionFail(DisconnectCause cause) {
            Debug.Log("connection failed: " + cause);
            isJoiningRoom = false;
            isCreatingRoom = false;
            hasJoinedRoom = false;
            isConnecting = false;
            isDisconnecting = false;
        }

        //join or create a game
        public void CreateRoom(string roomName, int playerLimit) {
            if (!connected) {
                Debug.LogError("Create room before connected to photon. Abort! ");
                return;
            }

            isCreatingRoom = true;

            // The coroutine never yields a value, so its whole body runs inside this
            // StartCoroutine call.
            StartCoroutine(CreateRoomCoroutine(roomName, playerLimit));
        }

        /// <summary>
        /// Returns at once if a room is already joined; a null name falls back to
        /// Config.photonRoomName.
        /// </summary>
        IEnumerator CreateRoomCoroutine(string roomName = null, int playerLimit = 1) {
            if (hasJoinedRoom)
                yield break;

            if(roomName == null) {
                roomName = Config.photonRoomName;
            }

            isCreatingRoom = true;

            RoomOptions roomOptions = new RoomOptions();
            // The cast is unchecked by default, so limits above 255 wrap: 300 becomes 44.
            roomOptions.MaxPlayers = (byte)playerLimit;
            // The outcome arrives later through OnCreatedRoom or OnPhotonCreateRoomFailed.
            PhotonNetwork.CreateRoom(roomName, roomOptions, null);
        }

        override public void OnPhotonCreateRoomFailed(object[] codeAndMsg) {
            // Joins the error code and message with no separator between them.
            string str = string.Empty;
            foreach (object obj in codeAndMsg) {
                str += obj.ToString();
            }

            Debug.Log("Failed to create the room: " + str);
            isCreatingRoom = false;
        }

        override public void OnCreatedRoom() {
            Debug.Log("Room created. ");
            isCreatingRoom = false;
            hasJoinedRoom = true;
        }

        /// <summary>
        /// Does nothing when not connected or when a room is already joined; a null name falls back
        /// to Config.photonRoomName, and the result arrives through OnJoinedRoom or
        /// OnPhotonJoinRoomFailed.
        /// </summary>
        public void JoinRoom(string roomName = null) {
            if(!connected) {
                Debug.LogError("Create room before connected to photon. Abort! ");
                return;
            }

            if (hasJoinedRoom)
                return;

            isJoiningRoom = true;

            StartCoroutine(JoinRoomCoroutine(roomName));
        }

        IEnumerator JoinRoomCoroutine(string roomName = null) {
            if (hasJoinedRoom)
                yield break;

            if (roomName == null) {
                roomName = Config.photonRoomName;
            }

            isJoiningRoom = true;

            PhotonNetwork.JoinRoom(roomName);
        }

        override public void OnPhotonJoinRoomFailed(object[] codeAndMsg) {
            string str = string.Empty;
            foreach (object obj in codeAndMsg) {
                str += obj.ToString();
            }

            Debug.Log("Failed to join the room: " + str);
            hasJoinedRoom = false;
            isJoiningRoom = false;
        }

        override public void OnJoinedRoom() {
            Debug.Log("Room joined. ");
            isJoiningRoom = false;
            hasJoinedRoom = true;
        }

        /// <summary>
        /// hasJoinedRoom drops at once, and isJoiningRoom stays raised until OnLeftRoom clears it.
        /// </summary>
        public void QuitRoom() {
            if (!hasJoinedRoom)
                return;

            PhotonNetwork.LeaveRoom();
            hasJoinedRoom = false;
            isJoiningRoom = true;
        }

        override public void OnLeftRoom() {
            isJoiningRoom = false;
            isCreatingRoom = false;
            hasJoinedRoom = false;
        }

        public override void OnPhotonCustomRoomPropertiesChanged(ExitGames.Client.Photon.Hashtable propertiesThatChanged) {
            // Fires only when both start and end keys are in the changed set. All three values are
            // unboxed as float, so they must be stored as floats, which BroadcastReady does.
            if (propertiesThatChanged.ContainsKey(Config.kKeyStartTime)
                && propertiesThatChanged.ContainsKey(Config.kKeyEndTime)) {
                ReadyReceived((float)propertiesThatChanged[Config.kKeyCountdownStartTime],
                    (float)propertiesThatChanged[Config.kKeyStartTime],
                    (float)propertiesThatChanged[Config.kKeyEndTime]);
            }
        }

        override public void OnPhotonPlayerConnected(PhotonPlayer newPlayer) {
            // playerList includes the local player, so a host with one joiner reports 2.
            if (onPlayerJoined != null)
                onPlayerJoined(newPlayer, PhotonNetwork.playerList.Length);
        }

        //whack-a-mole app-level communication
        object[] ComposeHitMessage(string displayName, string brandId, string username, int score) {
            // PUN matches RPC arguments to ClientHitAMole's parameters by position, so this order
            // must stay displayName, brandId, username, score; PUN appends PhotonMessageInfo
            // itself.
            object[] arg = new object[4];
            arg[0] = displayName;
            arg[1] = brandId;
            arg[2] = username;
            arg[3] = score;

            return arg;
        }

        public void TrySendMessage() {
            Debug.Log("try send message");
            // Sends one hit with fixed sample values and a score of 0 through the same RPC path.
            SendHitAMoleMessage("示範玩家", "brandid", "dummy", 0);
        }

        public void SendHitAMoleMessage(string displayName, string brandId, string username, int score) {
            // With PhotonTargets.All the sender runs ClientHitAMole as well, so onMoleHit fires
            // locally too. Config.hitMessageName must equal that method's name.
            photonView.RPC(Config.hitMessageName, PhotonTargets.All, ComposeHitMessage(displayName, brandId, username, score));
        }

        [PunRPC]
        public void ClientHitAMole(string displayName, string brandID, string username, int score, PhotonMessageInfo info) {
            Debug.Log("Ciient Hit a mole: " + displayName + "; " + brandID);

            if (onMoleHit != null)
                onMoleHit(displayName, brandID, username, score);
        }

        //game ready
        public void BroadcastReady(float countdownStartTime, float startTime, float endTime) {
            // Writes the timing into the room's custom properties, and clients pick the values up
            // through OnPhotonCustomRoomPropertiesChanged, which calls ReadyReceived.
            ExitGames.Client.Photon.Hashtable table = new ExitGames.Client.Photon.Hashtable() {
                    {Config.kKeyCountdownStartTime, countdownStartTime},
                    { Config.kKeyStartTime, startTime },
                    { Config.kKeyEndTime, endTime }
            };

            // PhotonNetwork.room is used without the null check that OpenRoom and CloseRoom make,
            // so this needs a joined room.
            PhotonNetwork.room.SetCustomProperties(table, null, false);
        }

        public void ReadyReceived(float countdownStartTime, float startTime, float endTime) {
            Debug.Log("Receive game ready: " + startTime + ", " + endTime);

            if (onGameGetReady != null)
                onGameGetReady(countdownStartTime, startTime, endTime);
        }

        //game master usable

        //force-quit all players
        public void KickAllOtherPlayers() {
            // Closes the connection of each other player in the room; the local client stays.
            foreach (PhotonPlayer player in PhotonNetwork.otherPlayers) {
                PhotonNetwork.CloseConnection(player);
            }
        }

        //avoid new player join room
        public void OpenRoom() {
            if (PhotonNetwork.room == null)
                return;

            // A closed room refuses new joins, but players already inside stay; both methods do
            // nothing outside a room.
            PhotonNetwork.room.IsOpen = true;
        }

        public void CloseRoom() {
            if (PhotonNetwork.room == null)
                return;

            PhotonNetwork.room.IsOpen = false;
        }

    }
}
