namespace Unshamed.Guide
{
    // One requirement line: what it counts, how much there is, how much it
    // needs, and whether it is met.
    internal readonly struct Requirement
    {
        internal readonly string Key;
        internal readonly float Have;
        internal readonly float Need;
        /// <summary>
        /// Met comes from the caller rather than being worked out from Have and Need.
        /// </summary>
        internal readonly bool Met;

        internal Requirement(string key, float have, float need, bool met)
        {
            Key = key;
            Have = have;
            Need = need;
            Met = met;
        }

        internal string Label => Requirements.Label(Key);

        /// <summary>
        /// Reads like "3 / 10", both sides formatted by Requirements.Number.
        /// </summary>
        internal string Progress => Requirements.Number(Have) + " / " + Requirements.Number(Need);
    }
}
