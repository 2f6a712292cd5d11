/*
 * An empty MonoBehaviour, so attaching it adds no behaviour.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using static UnityEngine.Rendering.DebugUI;

public class BackPack : MonoBehaviour    
{
}
