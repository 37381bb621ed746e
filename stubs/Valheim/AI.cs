// Stand-in for the game's animal minds and the structures creatures can attack.
using UnityEngine;

public class AnimalAI : BaseAI { }

/// <summary>A structure that creatures can attack.</summary>
public class StaticTarget : MonoBehaviour { }
