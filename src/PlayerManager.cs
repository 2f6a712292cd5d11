/*
 * Empty component that declares a facade field but does nothing on Awake or Start.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public class PlayerManager : MonoBehaviour
{
    private GameFacade gameFacade;
    private void Awake()
    {
    }
    void Start()
    {
    }

}
