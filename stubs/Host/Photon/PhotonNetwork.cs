// Stand-in for Photon PUN's PhotonNetwork and Photon Realtime's Player: one machine, offline single
// player by default; StandInOpenRoom opens a room in which this machine is the master (actor 1).
using System.Collections.Generic;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber) { ActorNumber = actorNumber; }

        public int ActorNumber { get; }

        public override bool Equals(object obj) => obj is Player p && p.ActorNumber == ActorNumber;
        public override int GetHashCode() => ActorNumber;
        public override string ToString() => "#" + ActorNumber.ToString("00");
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        private static Player[] _players = { new Player(1) };

        public static bool OfflineMode { get; private set; } = true;
        public static bool InRoom { get; private set; }
        public static Player LocalPlayer => _players[0];
        // This machine is always the master: offline, and in any room the stand-in opens.
        public static Player MasterClient => _players[0];
        public static bool IsMasterClient => true;

        // Stand-in only: joins a room of `actors` players; this machine is actor 1 and the master.
        public static void StandInOpenRoom(int actors)
        {
            var players = new List<Player> { new Player(1) };
            for (int i = 2; i <= actors; i++) players.Add(new Player(i));
            _players = players.ToArray();
            InRoom = true;
            OfflineMode = false;
        }

        // Stand-in only: leaves the room, back to offline single player.
        public static void StandInCloseRoom()
        {
            _players = new[] { new Player(1) };
            InRoom = false;
            OfflineMode = true;
        }
    }
}
