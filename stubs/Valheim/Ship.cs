// Stand-in for the game's boarding ladders (the ship itself is in WorldObjects.cs): Ladder marks a
// ladder on a ship.
using UnityEngine;

public class Ladder : MonoBehaviour { }
