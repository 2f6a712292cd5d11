/*
 * Serializable record of one player's network id, identity, character, ready state and health.
 */
using System;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class PlayerInfo
{
    public int clientId;
    public int playerId;
    public string playerName;
    public string Character;
    public int state; // 0: 未准备  1: 准备
    public float hp;  // 生命值
}
