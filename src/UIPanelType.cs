/*
 * Enumerates the UI panel identifiers, with None as the last value.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

public enum UIPanelType
{
    MutipleLoad,
    End,
    RoomPanel,
    HallPanel,
    CompetitionPanel,
    Test,
    Enter,
    Load,
    None
}
