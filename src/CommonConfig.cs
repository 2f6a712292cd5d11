/*
 * Declares the shared enums for step kinds, modes, target platforms, scope kinds, terrain kinds,
 * scenes and player slots.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
public enum StepType
{
    TestStep
}
 public enum Mode
{
    None = 0

}
public enum Platform
{
    Windows,
    WindowsEditor,
    Android,
    XR
}
public enum ScopeType
{
    Move,
    Attack
}
public enum TerrainType
{
    Collectibles,
    Commit,
    Nomarl,
    None
}
public enum SceneType
{
    MAIN
}
public enum PlayerId
{
    ATK1,
    TANK1,
    ATK2,
    TANK2
}
