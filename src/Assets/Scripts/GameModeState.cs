/*
 * Stores a mode index as an int; SetMode accepts any value unchecked.
 */
using UnityEngine;

public class GameModeState : MonoBehaviour
{
    public int CurrentModeIndex { get; private set; }

    public void SetMode(int index) => CurrentModeIndex = index;
}
