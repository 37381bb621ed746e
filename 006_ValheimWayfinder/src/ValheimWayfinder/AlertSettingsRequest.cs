/*
 * Carries alert settings along with the protocol and the world, seed and player identifiers.
 */
namespace ValheimWayfinder {
 public sealed class AlertSettingsRequest {
  public int protocol;
  public string worldId, seed, playerId;
  public AlertSettings settings;
 }
}
