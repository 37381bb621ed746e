/*
 * Joins server policy and player preferences into one view, validating both first. Search and
 * placement distances come only from the server policy, while a transition needs every server and
 * player switch that applies to it.
 */
namespace TeleportBoats
{
    public sealed class EffectiveBoatPolicy
    {
        private EffectiveBoatPolicy(BoatServerPolicy serverPolicy, PlayerBoatPreferences playerPreferences)
        {
            ServerPolicy = serverPolicy;
            PlayerPreferences = playerPreferences;
        }

        public BoatServerPolicy ServerPolicy { get; }
        public PlayerBoatPreferences PlayerPreferences { get; }
        public float SearchRadius => ServerPolicy.Boats.SearchRadius;
        public float ForwardOffset => ServerPolicy.Placement.ForwardOffset;
        public float PlacementRadius => ServerPolicy.Placement.Radius;

        /// <summary>
        /// Both validators run before construction, so an instance is built only from inputs that
        /// passed them.
        /// </summary>
        public static EffectiveBoatPolicy Create(BoatServerPolicy server, PlayerBoatPreferences player)
        {
            BoatServerPolicyValidator.Validate(server);
            PlayerBoatPreferencesValidator.Validate(player);
            return new EffectiveBoatPolicy(server, player);
        }

        /// <summary>
        /// Players can only narrow the server's rules: the global switch and the per-kind teleport
        /// switch must be on on both sides.
        /// </summary>
        public bool IsTransitionEnabled(BoatTransitionKind kind) =>
            ServerPolicy.Boats.Enabled && PlayerPreferences.Boats.Enabled &&
            BoatTransitionPolicy.IsEnabled(ServerPolicy.Boats.Teleport, kind) &&
            BoatTransitionPolicy.IsEnabled(PlayerPreferences.Boats.Teleport, kind);
    }
}
