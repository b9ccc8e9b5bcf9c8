/*
 * Sets a configured Animator bool to true on entering this behaviour's state and to false when its
 * state machine exits.
 */
using UnityEngine;
using UnityEngine.UI;

public class SubStateMonitor : StateMachineBehaviour
{
    [SerializeField]
    private string boolParameter;
    
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) 
    {
        animator.SetBool(boolParameter, true);
    }
    
    public override void OnStateMachineExit(Animator animator, int stateMachinePathHash)
    {
        animator.SetBool(boolParameter, false);
    }
}
