// Stand-in for the game's network layer (PhotonNetwork, PhotonView, Room): always offline, single player, master client.
using UnityEngine;

public static class PhotonNetwork
{
    public static bool offlineMode = true;
    public static bool isMasterClient { get { return true; } }
    public static bool isNonMasterClientInRoom { get { return !isMasterClient && inRoom; } }
    public static bool inRoom { get { return offlineMode; } }
    public static Room room { get { return inRoom ? s_room : null; } }
    private static readonly Room s_room = new Room();
}

// Stand-in for the network room: the offline room holds the local player only.
public class Room
{
    public int PlayerCount { get { return 1; } }
    public string Name { get { return "offline"; } }
}

// Stand-in for the network view of an object: owned by the local player.
public class PhotonView : MonoBehaviour
{
    public int viewID;
    public bool isMine { get { return true; } }
}
