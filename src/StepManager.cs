/*
 * Creates step components by type: LoadStepScript looks up the component type mapped to a StepType
 * and adds it to the GameFacade's GameObject, logging an error for names with no mapping.
 */
using System.Collections.Generic;
using UnityEngine;

public class StepManager : IManager
{
    private GameFacade gameFacade;

    public StepManager(GameFacade gameFacade)
    {
        this.gameFacade = gameFacade;
    }

    /// <summary>
    /// Static, so one mapping is shared by every StepManager.
    /// </summary>
    static Dictionary<StepType, System.Type> stepDict = new Dictionary<StepType, System.Type>();
    public void OnInit() { }
    public void Update() { }

    private int maxStepCount;
    private int currentStepCount;

    public void LoadStepScript(StepType name)
    {
        System.Type stepScriptType;
        if(stepDict.TryGetValue(name, out stepScriptType))
        {
            // Adding a BaseStep subclass here runs its Awake, which executes step 1 at once.
            gameFacade.gameObject.AddComponent(stepScriptType);
        }
        else
        {
            Debug.LogError("没有找到对应的组件: "+name);
        }
    }
}
