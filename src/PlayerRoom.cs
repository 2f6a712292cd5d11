/*
 * Serializable room description holding the network address, capacity and player list; the empty
 * constructor keeps the field defaults.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class PlayerRoom
{
    public int roomId;
    public string roomName;
    public string ipaddress;
    public int port;
    public int roomSize = 4;   // 房间容量
    public List<PlayerInfo> players = new List<PlayerInfo>();

    public PlayerRoom()
    {

    }

    public PlayerRoom(string roomName, string ipaddress, int port)
    {
        // Integer Random.Range excludes its maximum, so ids fall in 1000–9998 and two rooms can
        // share one.
        roomId = UnityEngine.Random.Range(1000, 9999);
        this.roomName = roomName;
        this.ipaddress = ipaddress;
        this.port = port;
        players = new List<PlayerInfo>();
    }
}
