/*
 * Declares the game state values and a manager interface with init and update hooks.
 */
using UnityEngine;

public enum GameState
{
    Start,
    End,
    Die,
    Born,
    AddScore,
    Ready
}

public interface IManager
{
    void OnInit();
    void Update();
}
