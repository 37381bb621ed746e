// Stand-in for the game's input layer: where the pointer is on the screen, set by the host or a test.
using UnityEngine;

public static class ZInput
{
    public static Vector2 pointerPosition { get; set; }
}
