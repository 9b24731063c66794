using UnityEngine;

public enum Axis
{
    X,
    Y,
    Z
}

public class UIAnimToggler : MonoBehaviour
{
    public Animator animator;

    public void SetBoolOn(string Open)
    {
        animator.SetBool(Open, true);
    }
    public void SetBoolOff(string Open)
    {
        animator.SetBool(Open, false);
    }
    
    public void ToggleBool(string Open)
    {
        animator.SetBool(Open, !animator.GetBool(Open));
    }
}
