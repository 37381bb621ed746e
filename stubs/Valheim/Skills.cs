// Stand-in for the game's skills: the skill types an item can train.
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Axes = 7 }
}
