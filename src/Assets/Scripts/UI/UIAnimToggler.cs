/*
 * Exposes Animator bool parameters to UI events: set on, set off, or flip.
 */
using UnityEngine;

public class UIAnimToggler : MonoBehaviour
{
    public Animator animator;

    public void SetBoolOn(string parameterName)
    {
        animator.SetBool(parameterName, true);
    }
    public void SetBoolOff(string parameterName)
    {
        animator.SetBool(parameterName, false);
    }
    
    public void ToggleBool(string parameterName)
    {
        // Reads the current value and writes its opposite, so false becomes true.
        animator.SetBool(parameterName, !animator.GetBool(parameterName));
    }
}
