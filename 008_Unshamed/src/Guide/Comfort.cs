/*
 * Builds the comfort page text. Describe takes every loaded build piece with positive comfort and
 * returns an empty string when there are none. Otherwise it writes a live section for the local
 * player, if one exists, followed by a catalogue of pieces by comfort group. Counting reproduces
 * which nearby pieces stack, and Distinct collapses pieces that share a name. The rich flag is
 * passed through to every Fmt call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Unshamed.Guide
{
    // Comfort has its own page: what counts around the player right now, then every loaded
    // build piece that gives comfort, by group.
    internal static class Comfort
    {
        private const float Radius = 10f;

        internal static string Describe(bool rich)
        {
            var pieces = Pieces();
            // This also covers ObjectDB not existing yet, since Pieces then returns an empty list.
            if (pieces.Count == 0) return "";

            var grouped = pieces.Where(p => p.m_comfortGroup != Piece.ComfortGroup.None)
                .GroupBy(p => p.m_comfortGroup).OrderBy(g => g.Key).ToList();
            var groupless = Distinct(pieces.Where(p => p.m_comfortGroup == Piece.ComfortGroup.None));
            // The total is base 1, plus 1 for shelter, plus the best piece of each group, plus
            // every distinct groupless piece. For example, groups topping out at 2 and 3 with
            // groupless pieces worth +1 and +2 give 2+2+3+1+2 = 10.
            int max = 2 + grouped.Sum(g => g.Max(p => p.m_comfort)) + groupless.Sum(p => p.m_comfort);

            var sb = new StringBuilder();

            var player = Player.m_localPlayer;
            if (player != null)
            {
                sb.AppendLine(Fmt.Heading("Right now", rich));
                // When the player is unsheltered, no piece counts, so the nearby list is skipped.
                if (!player.InShelter())
                    sb.AppendLine($"Comfort {player.GetComfortLevel()}. You're not sheltered, so nothing nearby counts.");
                else
                {
                    var counting = Counting(player.transform.position);
                    sb.AppendLine($"Comfort {player.GetComfortLevel()}, counting these within {Radius:0} m:");
                    sb.AppendLine(counting.Count == 0 ? Fmt.Dim("  nothing", rich)
                        : Fmt.Columns(counting.Select(p => Name(p) + " " + Fmt.Dim($"+{p.GetComfort()}", rich)), rich));
                }
                sb.AppendLine(Fmt.Gap(rich));
            }

            sb.AppendLine(Fmt.Heading("Comfort pieces", rich));
            sb.AppendLine($"Most you can stack with what's loaded: {max}. " +
                          "You start at 1, sheltered adds 1, and only the best piece from each group counts.");
            foreach (var group in grouped)
            {
                sb.AppendLine(Fmt.Gap(rich));
                sb.AppendLine(Fmt.Sub(group.Key.ToString(), "best counts", rich));
                sb.AppendLine(Fmt.Columns(Distinct(group)
                    .Select(p => Name(p) + " " + Fmt.Dim($"+{p.m_comfort}", rich)), rich));
            }
            if (groupless.Count > 0)
            {
                sb.AppendLine(Fmt.Gap(rich));
                sb.AppendLine(Fmt.Sub("No group", "each different one counts", rich));
                sb.AppendLine(Fmt.Columns(groupless
                    .Select(p => Name(p) + " " + Fmt.Dim($"+{p.m_comfort}", rich)), rich));
            }

            // Trims the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static List<Piece> Pieces() => ObjectDB.instance
            ? ObjectDB.instance.GetAllBuildPieces(true).Where(p => p && p.m_comfort > 0).ToList()
            : new List<Piece>();

        // One piece per name (the top comfort in it if there are several), most comfort first.
        private static List<Piece> Distinct(IEnumerable<Piece> pieces) => pieces
            .GroupBy(p => p.m_name).Select(g => g.OrderByDescending(p => p.m_comfort).First())
            .OrderByDescending(p => p.m_comfort).ThenBy(p => p.m_name).ToList();

        // What would actually count around the player right now: sorted by PieceComfortSort,
        // skipping a piece if it shares a group with the one before it or has the same name.
        private static List<Piece> Counting(Vector3 position)
        {
            var all = new List<Piece>();
            Piece.GetAllComfortPiecesInRadius(position, Radius, all);
            // The skip below compares each piece only with the one just before it. As a result,
            // only the first piece in each adjacent run sharing a group or a name is kept, and
            // this sort decides which piece that is.
            all.Sort(SE_Rested.PieceComfortSort);
            var counting = new List<Piece>();
            for (int i = 0; i < all.Count; i++)
            {
                if (i > 0
                    && ((all[i].m_comfortGroup != Piece.ComfortGroup.None && all[i].m_comfortGroup == all[i - 1].m_comfortGroup)
                     || all[i].m_name == all[i - 1].m_name))
                    continue;
                // A piece that passes the skip rule is still dropped when its current comfort is
                // 0.
                if (all[i].GetComfort() > 0) counting.Add(all[i]);
            }
            return counting;
        }

        internal static string Name(Piece p) => Fmt.Loc(p.m_name, p.name);
    }
}
