/*
 * Rewrites ItemDrop.AutoStackItems so the one place where it destroys a merged-away item's network
 * view first passes that view and the surviving stack to OutputProof.Merged. The transpiler pushes
 * the instance after the view already on the stack and swaps the Destroy call for DestroyMerged,
 * which logs and then destroys. A postfix then hands the surviving stack to Plugin.ResumeOutput.
 * Both hooks do nothing extra unless Plugin.Running, and report exceptions through Plugin.Fault.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;


namespace SELDAZO.Autosmelter {
    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    static class ProvenanceMergePatch {

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source) {

            // The empty parameter list picks the parameterless Destroy overload; calls to other
            // overloads are left alone.
            MethodInfo destroy = AccessTools.Method(typeof(ZNetView), "Destroy", Type.EmptyTypes);

            MethodInfo bridge = AccessTools.Method(
                typeof(ProvenanceMergePatch),
                nameof(DestroyMerged));



            int replaced = 0;



            foreach (CodeInstruction instruction in source) {

                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && Equals(instruction.operand, destroy)) {

                    // Push the post-merge stack after the source view:

                    //   source(ZNetView) -> source(ZNetView), destination(ItemDrop)



                    CodeInstruction loadDestination = new CodeInstruction(

                        OpCodes.Ldarg_0,

                        null);



                    // Branches that targeted the call must land on the new load instead, or they
                    // would skip the push and leave the stack one value short.
                    loadDestination.labels.AddRange(instruction.labels);

                    instruction.labels.Clear();

                    // Exception block markers move too, so the inserted load stays inside the same
                    // try region as the call.
                    loadDestination.blocks.AddRange(instruction.blocks);

                    instruction.blocks.Clear();



                    yield return loadDestination;



                    // Replace the original destroy call.

                    // Bridge consumes both references and destroys the source view.

                    instruction.opcode = OpCodes.Call;

                    instruction.operand = bridge;



                    replaced++;
                }



                yield return instruction;
            }



            // Because this is an iterator, the check runs only after every instruction has been
            // yielded, and it rejects both zero and multiple matches.
            if (replaced != 1) {
                throw new InvalidOperationException(
                    "Unsupported ItemDrop.AutoStackItems: expected one source destruction call");
            }
        }



        static void DestroyMerged(ZNetView source, ItemDrop destination) {

            try {

                if (Plugin.Running) {

                    OutputProof.Merged(source, destination);
                }

            } catch (Exception exception) {

                Plugin.Instance.Fault(exception);

            } finally {

                // Preserve exact vanilla lifetime behavior:

                // attempt destruction even if provenance logging failed.

                source.Destroy();
            }
        }



        static void Postfix(ItemDrop __instance) {
            if (!Plugin.Running) return;
            try { Plugin.Instance.ResumeOutput(__instance); }
            catch (Exception e) { Plugin.Instance.Fault(e); }
        }
    }
}
