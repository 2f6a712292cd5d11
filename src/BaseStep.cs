/*
 * Base component for multi-step sequences: Awake runs ExcuteFunction for step 1, and NextStep
 * moves the counter forward and reruns it until maxStepCount is reached.
 */
using UnityEngine;

public class BaseStep : MonoBehaviour 
{
    public StepManager stepMgr;
    protected int maxStepCount;
    protected int currentStepCount = 1;
    public BaseStep(StepManager stepMgr)
    {
        this.stepMgr = stepMgr;
    }
    protected virtual void Awake()
    {
        ExcuteFunction();
    }
    protected void NextStep()
    {
        // With maxStepCount left at 0 this does nothing; at 3, successive calls go 1 to 2 to 3 and
        // then stop.
        if(currentStepCount < maxStepCount)
        {
            currentStepCount++;
            ExcuteFunction();
        }
    }
    
    public virtual  void ExcuteFunction() { }
}
