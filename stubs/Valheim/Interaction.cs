// Stand-in for the game's interfaces of things a player looks at (Hoverable) and uses or uses an
// item on (Interactable).
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
