using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>Immutable set of IMAP message flags (e.g. <c>\Seen</c>, <c>\Flagged</c>).</summary>
    public sealed class ImapMessageFlags : IEquatable<ImapMessageFlags>
    {
        /// <summary>An empty <see cref="ImapMessageFlags"/> collection.</summary>
        public static ImapMessageFlags Empty => new();

        /// <summary>Represents the <c>\Answered</c> system flag.</summary>
        public static ImapMessageFlags Answered => new(@"\Answered");

        /// <summary>Represents the <c>\Deleted</c> system flag.</summary>
        public static ImapMessageFlags Deleted => new(@"\Deleted");

        /// <summary>Represents the <c>\Draft</c> system flag.</summary>
        public static ImapMessageFlags Draft => new(@"\Draft");

        /// <summary>Represents the <c>\Flagged</c> system flag.</summary>
        public static ImapMessageFlags Flagged => new(@"\Flagged");

        /// <summary>Represents the <c>\Recent</c> system flag.</summary>
        public static ImapMessageFlags Recent => new(@"\Recent");

        /// <summary>Represents the <c>\Seen</c> system flag.</summary>
        public static ImapMessageFlags IsRead => new(@"\Seen");

        /// <summary>Gets a value indicating whether the <c>\Answered</c> flag is set.</summary>
        public bool IsAnswered => flags.Contains(@"\Answered");

        /// <summary>Gets a value indicating whether the <c>\Deleted</c> flag is set.</summary>
        public bool IsDeleted => flags.Contains(@"\Deleted");

        /// <summary>Gets a value indicating whether the <c>\Draft</c> flag is set.</summary>
        public bool IsDraft => flags.Contains(@"\Draft");

        /// <summary>Gets a value indicating whether the <c>\Flagged</c> flag is set.</summary>
        public bool IsFlagged => flags.Contains(@"\Flagged");

        /// <summary>Gets a value indicating whether the <c>\Recent</c> flag is set.</summary>
        public bool IsRecent => flags.Contains(@"\Recent");

        /// <summary>Gets a value indicating whether the <c>\Seen</c> flag is set.</summary>
        public bool IsSeen => flags.Contains(@"\Seen");

        /// <summary>Returns <see langword="true"/> if no flags are set.</summary>
        /// <returns><c>true</c> if the flags set is empty; otherwise, <c>false</c>.</returns>
        public bool IsEmpty() => flags.Count == 0;

        /// <summary>
        /// Storage for flags.
        /// </summary>
        private readonly HashSet<string> flags = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Creates an empty <see cref="ImapMessageFlags"/>.</summary>
        public ImapMessageFlags() { }

        /// <summary>Creates an <see cref="ImapMessageFlags"/> from a raw flags string (e.g. <c>(\Seen \Flagged)</c>).</summary>
        /// <param name="flag">Raw flag string.</param>
        public ImapMessageFlags(string flag)
        {
            if (String.IsNullOrWhiteSpace(flag))
                return;

            // Parentheses are treated as separators, so "(\Seen \Flagged)" and "\Seen \Flagged"
            // yield the same two flags.
            string[] tokens = flag.Split([' ', '(', ')'], StringSplitOptions.RemoveEmptyEntries);
            // Duplicate tokens collapse because the set ignores case, so "\Seen \SEEN" stores one
            // flag.
            foreach (string t in tokens)
                if (!String.IsNullOrWhiteSpace(t))
                    flags.Add(t.Trim());
        }

        /// <summary>Creates an <see cref="ImapMessageFlags"/> from a collection of flag strings.</summary>
        /// <param name="flags">Collection of flag strings.</param>
        public ImapMessageFlags(IEnumerable<string> flags)
        {
            // A null sequence gives an empty set instead of throwing.
            if (flags == null)
                return;
            foreach (string f in flags)
                if (!String.IsNullOrWhiteSpace(f))
                    this.flags.Add(f.Trim());
        }

        /// <summary>Creates an <see cref="ImapMessageFlags"/> from a custom/keyword flag.</summary>
        /// <param name="keyword">Keyword flag (e.g. <c>$Archive</c> or <c>\Custom</c>).</param>
        /// <returns>An <see cref="ImapMessageFlags"/> instance containing the keyword.</returns>
        public static ImapMessageFlags Keyword(string keyword)
        {
            if (String.IsNullOrWhiteSpace(keyword))
                return Empty;

            // Trim is applied only when the keyword does not start with a backslash; the string
            // constructor then splits on spaces and parentheses anyway, so "a b" becomes two
            // flags.
            return new ImapMessageFlags(keyword.StartsWith(@"\", StringComparison.Ordinal) ? keyword : keyword.Trim());
        }

        /// <summary>Returns <see langword="true"/> if this instance contains all flags in <paramref name="flag"/>.</summary>
        /// <param name="flag">Set of flags to check against.</param>
        /// <returns><c>true</c> if all flags in <paramref name="flag"/> are present; otherwise, <c>false</c>.</returns>
        public bool HasFlag(ImapMessageFlags flag)
        {
            // An empty or null query counts as contained, so every set, even an empty one, has the
            // empty set.
            if (flag == null || flag.flags.Count == 0)
                return true;

            // Each flag goes through the string overload, which trims and rejects blanks.
            return flag.flags.All(HasFlag);
        }

        /// <summary>Returns <see langword="true"/> if the specified flag name is present (exact case-insensitive match).</summary>
        /// <param name="flagName">Flag name to check (e.g. <c>\Seen</c>).</param>
        /// <returns><c>true</c> if the flag is set; otherwise, <c>false</c>.</returns>
        public bool HasFlag(string flagName)
        {
            // Blank names never match, even against an empty set.
            if (String.IsNullOrWhiteSpace(flagName))
                return false;

            return flags.Contains(flagName.Trim());
        }

        /// <summary>Combines two <see cref="ImapMessageFlags"/> instances using bitwise OR semantics.</summary>
        /// <param name="a">First instance.</param>
        /// <param name="b">Second instance.</param>
        /// <returns>A new <see cref="ImapMessageFlags"/> containing the union of both sets.</returns>
        public static ImapMessageFlags operator |(ImapMessageFlags a, ImapMessageFlags b)
        {
            // Both operators build a new instance so the operands stay unchanged; null operands
            // act as empty sets.
            ImapMessageFlags result = new();

            if (a != null)
                foreach (string f in a.flags)
                    result.flags.Add(f);

            if (b != null)
                foreach (string f in b.flags)
                    result.flags.Add(f);

            return result;
        }

        /// <summary>Intersects two <see cref="ImapMessageFlags"/> instances.</summary>
        /// <param name="a">First instance.</param>
        /// <param name="b">Second instance.</param>
        /// <returns>A new <see cref="ImapMessageFlags"/> containing only flags present in both sets.</returns>
        public static ImapMessageFlags operator &(ImapMessageFlags a, ImapMessageFlags b)
        {
            ImapMessageFlags result = new();

            // A null on either side gives an empty result.
            if (a != null && b != null)
                foreach (string f in a.flags)
                    if (b.flags.Contains(f))
                        result.flags.Add(f);

            return result;
        }

        /// <summary>Converts a raw flag string to <see cref="ImapMessageFlags"/>.</summary>
        /// <param name="flagString">Raw flag string.</param>
        /// <returns>An <see cref="ImapMessageFlags"/> instance parsed from the string.</returns>
        public static implicit operator ImapMessageFlags(string flagString) => new(flagString);

        /// <summary>Converts <see cref="ImapMessageFlags"/> to its raw string representation.</summary>
        /// <param name="flags">The flags instance to convert.</param>
        /// <returns>The raw flag string.</returns>
        public static implicit operator string(ImapMessageFlags flags) => flags?.ToString() ?? String.Empty;

        /// <summary>Converts the flag set to a string array.</summary>
        /// <returns>An array where each element is one flag name (e.g. <c>@"\Seen"</c>).</returns>
        public string[] Split() => flags.ToArray();

        /// <summary>Returns the raw IMAP flags string (space-separated, within parentheses).</summary>
        /// <returns>A formatted flag string suitable for constructing IMAP commands.</returns>
        public override string ToString()
        {
            // Empty sets print as "()" so the parenthesised form holds for every count.
            if (flags.Count == 0)
                return "()";

            // Order follows set enumeration, so two equal sets can print their flags in different
            // orders.
            return $"({String.Join(" ", flags)})";
        }

        /// <summary>Determines equality based on unordered flag content (case-insensitive).</summary>
        /// <param name="other">Other instance to compare with.</param>
        /// <returns><c>true</c> if both sets contain the same flags; otherwise, <c>false</c>.</returns>
        public bool Equals(ImapMessageFlags other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // SetEquals uses this instance's case-insensitive comparer, so "\seen" equals "\Seen".
            return flags.SetEquals(other.flags);
        }

        /// <summary>Determines equality with another <see cref="object"/> (delegates to the typed overload).</summary>
        /// <param name="obj">Other object to compare with.</param>
        /// <returns><c>true</c> if both instances are equal; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj) => Equals(obj as ImapMessageFlags);

        /// <summary>
        /// Customized hashcode computation
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            // Hash folds in sorted order to stay independent of insertion order. OrderBy uses the
            // default culture comparer, so flags differing only in case could sort differently
            // from their equal counterparts.
            foreach (string f in flags.OrderBy(x => x))
                hash = (hash * 31) + StringComparer.OrdinalIgnoreCase.GetHashCode(f);
            return hash;
        }

        /// <summary>Returns <see langword="true"/> if both instances are equal.</summary>
        /// <param name="a">First instance.</param>
        /// <param name="b">Second instance.</param>
        /// <returns><c>true</c> if the instances are equal; otherwise, <c>false</c>.</returns>
        public static bool operator ==(ImapMessageFlags a, ImapMessageFlags b)
        {
            // Two nulls compare equal; a null left side against a non-null right is unequal.
            if (a is null)
                return b is null;
            return a.Equals(b);
        }

        /// <summary>Returns <see langword="true"/> if the instances are not equal.</summary>
        /// <param name="a">First instance.</param>
        /// <param name="b">Second instance.</param>
        /// <returns><c>true</c> if the instances are not equal; otherwise, <c>false</c>.</returns>
        public static bool operator !=(ImapMessageFlags a, ImapMessageFlags b) => !(a == b);
    }
}
