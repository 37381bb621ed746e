/*
 * Starts a teleport on a player object through reflection or, when one is already running and
 * repair is requested, rewrites the pending teleport's target and source fields and advances it
 * with a zero-length update. Each member lookup also checks the field type or return type and
 * throws when it does not match, so the caller gets an exception rather than a partial change.
 */
using System;
using System.Reflection;

namespace ValheimUnstuck
{
    public static class RecoveryTeleport
    {
        const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;

        /// <summary>
        /// Walks from the most derived type toward the base, checking only the fields each level
        /// declares itself; the first field with that name decides the outcome, so a same-named
        /// field of the wrong type stops the search and throws instead of falling through to a base
        /// class.
        /// </summary>
        static FieldInfo Field(object player, string name, Type expected)
        {
            for (var type = player.GetType(); type != null; type = type.BaseType) {
                var field = type.GetField(name, Flags | BindingFlags.DeclaredOnly);
                if (field == null) continue;
                if (field.FieldType != expected) break;
                return field;
            }
            throw new MissingFieldException(player.GetType().FullName, name);
        }

        public static bool Begin(object player, object target, object rotation, bool repairStalled)
        {
            var teleporting = Field(player, "m_teleporting", typeof(bool));
            if (!(bool)teleporting.GetValue(player)) {
                var teleportTo = player.GetType().GetMethod("TeleportTo", Flags,
                    null, new[] { target.GetType(), rotation.GetType(), typeof(bool) }, null);
                if (teleportTo == null || teleportTo.ReturnType != typeof(bool)) throw new MissingMethodException("Player.TeleportTo");
                // The third argument is always passed as false, and the method's own bool result
                // is returned unchanged.
                return (bool)teleportTo.Invoke(player, new[] { target, rotation, false });
            }
            // A teleport is already in progress here, and without repair permission nothing is
            // touched.
            if (!repairStalled) return false;

            var targetField = Field(player, "m_teleportTargetPos", target.GetType());
            var rotationField = Field(player, "m_teleportTargetRot", rotation.GetType());
            var sourceField = Field(player, "m_teleportFromPos", target.GetType());
            var sourceRotation = Field(player, "m_teleportFromRot", rotation.GetType());
            var timer = Field(player, "m_teleportTimer", typeof(float));
            var update = player.GetType().GetMethod("UpdateTeleport", Flags,
                null, new[] { typeof(float) }, null);
            if (update == null || update.ReturnType != typeof(void)) throw new MissingMethodException("Player.UpdateTeleport");

            targetField.SetValue(player, target);
            rotationField.SetValue(player, rotation);
            // The source position and rotation are set to the target too, so the pending teleport
            // starts and ends at the same place.
            sourceField.SetValue(player, target);
            sourceRotation.SetValue(player, rotation);
            // The timer is written before UpdateTeleport runs with a zero delta, so that update
            // sees 16.1 rather than the stalled value.
            timer.SetValue(player, 16.1f);
            update.Invoke(player, new object[] { 0f });
            return true;
        }
    }
}
