/*
 * Named states for boat transport: the kind of transition underway, why a boat is left behind, how
 * a transport attempt ended, and what arrival does with the boat.
 */
namespace TeleportBoats
{
    public enum BoatTransitionKind
    {
        Portal,
        Dungeon
    }

    internal enum BoatLeaveBehindReason
    {
        NoWater,
        NoSpace,
        BoatOccupied,
        BoatUnavailable
    }

    internal enum BoatTransportOutcome
    {
        NoAttempt,
        NativeNotStarted,
        NativeFailed,
        NoArrivalWater,
        NoOwnedNetworkState,
        MoveBoat
    }

    internal enum BoatArrivalAction
    {
        Skip,
        MoveLive,
        MoveOwnedRecord
    }
}
