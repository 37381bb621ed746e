// Stand-in for the game's rested effect: the order in which comfort pieces are weighed, pieces of
// one comfort group together (the most comfort first), the others by name.
public class SE_Rested
{
    public static int PieceComfortSort(Piece x, Piece y)
    {
        if (x.m_comfortGroup != y.m_comfortGroup) return x.m_comfortGroup.CompareTo(y.m_comfortGroup);
        if (x.m_comfortGroup == Piece.ComfortGroup.None && x.m_name != y.m_name) return string.CompareOrdinal(x.m_name, y.m_name);
        return y.m_comfort.CompareTo(x.m_comfort);
    }
}
