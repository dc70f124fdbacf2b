/*
 * Holds shared static settings: the version string and default room name for Photon, the hit RPC
 * method name, and room-property keys for round timing.
 */
using Vuforia;
namespace RensaVex.WhackAMole{
    public class Config {
        public static string gameVersion = "v0.8";
        public static string photonRoomName = "Whack-a-Mole-001";
        public static string hitMessageName = "ClientHitAMole";

        public static string kKeyCountdownStartTime = "countdown_start_time";
        public static string kKeyStartTime = "start_time";
        public static string kKeyEndTime = "end_time";
    }
}
