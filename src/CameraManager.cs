/*
 * Manager with no work yet: it keeps the facade and has empty init and update hooks.
 */
using UnityEngine;


public class CameraManager : IManager
{
    private GameFacade gameFacade;
    public CameraManager(GameFacade facade)
    {
        gameFacade = facade;
    }
    public void OnInit()
    {
    }
    public void Update()
    {

    }
}
