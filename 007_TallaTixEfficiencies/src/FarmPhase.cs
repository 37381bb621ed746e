using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;

namespace TallaTix.Efficiencies;

/// <summary>
/// Values follow declaration order: Planting is 0 and Harvesting is 2.
/// </summary>
internal enum FarmPhase { Planting, Growing, Harvesting }
