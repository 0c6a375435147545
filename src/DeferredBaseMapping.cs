/*
 * Defers rewiring cloned objects' base references until every clone is known. The constructor
 * snapshots each body item's base array. Capture is called once per clone to record the declared
 * base at a slot and put a fallback there for now. Complete runs once at the end: it resolves each
 * declared base to an object in the ordered array, checks the resulting base graph, and writes the
 * result only where every check passes.
 */
using System;
using System.Collections.Generic;

namespace SkinCloneCompatibility;

/// <summary>
/// Records the exact base-array slot while cloning, then replaces the clone's base with a mapped clone
/// only after all body clones exist and the bounded graph is proven acyclic/resolved/shallow.
/// </summary>
public sealed class DeferredBaseMapping<T> where T : class
{
    /// <summary>
    /// Per-clone report from Complete: Mapped is what the slot holds afterwards, and Reason is
    /// "verified", "no-declared-base" or the failure that kept the fallback.
    /// </summary>
    public sealed class Outcome { public T Source, Clone, Intended, Fallback, Mapped; public string Reason; public bool Applied; }
    private sealed class Entry { public T Source, Clone, Intended, Fallback, Candidate; public int Slot; public string Failure; public bool HasDeclaredBase; }
    private readonly T[] body;
    /// <summary>
    /// Held by reference rather than copied, so items the caller puts into this array after
    /// construction are seen when Complete searches it; it stays index-aligned with body.
    /// </summary>
    private readonly T[] ordered;
    /// <summary>
    /// Copies of each body item's base array taken at construction, null where the item is invalid
    /// or has none.
    /// </summary>
    private readonly T[][] declarations;
    private readonly Func<T, bool> valid;
    private readonly Func<T, T, bool> matches;
    private readonly Func<T, T[]> getBases;
    private readonly Action<T, T[]> setBases;
    private readonly List<Entry> entries = new List<Entry>();
    private readonly Dictionary<T, Entry> byClone = new Dictionary<T, Entry>(new ReferenceComparer());
    private bool finished;

    private sealed class ReferenceComparer : IEqualityComparer<T>
    {
        public bool Equals(T a, T b) => ReferenceEquals(a, b);
        public int GetHashCode(T x) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(x);
    }

    public DeferredBaseMapping(T[] body, T[] ordered, Func<T, bool> valid, Func<T, T, bool> matches,
        Func<T, T[]> getBases, Action<T, T[]> setBases)
    {
        // The copy keeps later changes to the caller's array from shifting the items that
        // Capture's sourceIndex points at.
        this.body = (T[])(body ?? throw new ArgumentNullException(nameof(body))).Clone();
        this.ordered = ordered ?? throw new ArgumentNullException(nameof(ordered));
        if (body.Length != ordered.Length) throw new InvalidOperationException("Ordered/body lengths differ");
        this.valid = valid; this.matches = matches; this.getBases = getBases; this.setBases = setBases;
        declarations = new T[body.Length][];
        for (int i = 0; i < body.Length; i++)
        {
            var b = valid(body[i]) ? getBases(body[i]) : null;
            declarations[i] = b == null ? null : (T[])b.Clone();
        }
    }

    public void Capture(int sourceIndex, T clone, T[] incoming, int slot, T fallback)
    {
        if (finished || sourceIndex < 0 || sourceIndex >= body.Length || !valid(body[sourceIndex]) || !valid(clone)
            || incoming == null || slot < 0 || slot >= incoming.Length || byClone.ContainsKey(clone))
            throw new InvalidOperationException("Invalid/duplicate clone capture");
        foreach (var b in body) if (ReferenceEquals(b, clone)) throw new InvalidOperationException("Refusing to mutate a body skin");
        // incoming must be the very array the clone holds now, so the slot refers to the layout
        // that Complete later updates.
        if (!ReferenceEquals(incoming, getBases(clone))) throw new InvalidOperationException("Clone base array changed before capture");
        var slots = declarations[sourceIndex];
        // Example: body[2] declared bases [A, B] and slot is 1, so Intended is B; a slot past the
        // end of that snapshot gives no declared base.
        bool hasDeclaredBase = slots != null && slot < slots.Length && valid(slots[slot]);
        var entry = new Entry { Source = body[sourceIndex], Clone = clone, Intended = hasDeclaredBase ? slots[slot] : null,
            HasDeclaredBase = hasDeclaredBase, Fallback = fallback, Slot = slot };
        // The fallback goes into a copy, so the incoming array itself is not changed; Complete
        // later swaps in the mapped base.
        var temp = (T[])incoming.Clone(); temp[slot] = fallback; setBases(clone, temp);
        entries.Add(entry); byClone.Add(clone, entry);
    }

    private T FindCandidate(T intended, out string failure)
    {
        failure = null;
        // Prefer the body entry at the same ordinal that owns the expected clone; otherwise require a unique valid match.
        for (int i = 0; i < body.Length; i++) if (ReferenceEquals(body[i], intended) && valid(ordered[i]) && matches(intended, ordered[i])) return ordered[i];
        T found = null;
        foreach (var candidate in ordered)
        {
            if (!valid(candidate) || !matches(intended, candidate)) continue;
            // The same object listed twice counts as one match; two different matching objects
            // make the target ambiguous.
            if (found != null && !ReferenceEquals(found, candidate)) { failure = "ambiguous-target"; return null; }
            found = candidate;
        }
        if (found == null) failure = "missing-or-mismatched-target";
        return found;
    }

    private bool ValidateGraph(T node, HashSet<T> visiting, HashSet<T> done, ref int budget, out string reason)
    {
        reason = null;
        if (!valid(node)) return true;
        // The budget counts every visit, repeats included, across one clone's whole walk.
        if (--budget < 0) { reason = "graph-budget"; return false; }
        if (visiting.Contains(node)) { reason = "inheritance-cycle"; return false; }
        if (done.Contains(node)) return true;
        // visiting holds only the current path, so this caps inheritance depth at 128 levels.
        if (visiting.Count >= 128) { reason = "graph-depth"; return false; }
        byClone.TryGetValue(node, out var entry);
        // A clone whose own target lookup failed also fails every clone whose graph reaches it.
        if (entry?.Failure != null) { reason = "unmapped-dependency:" + entry.Failure; return false; }
        visiting.Add(node);
        var bases = getBases(node);
        if (entry != null && (bases == null || entry.Slot >= bases.Length)) { reason = "clone-bases-changed"; return false; }
        if (bases != null)
        {
            for (int i = 0; i < bases.Length; i++)
            {
                // At a captured clone's declared slot, the walk follows the pending Candidate
                // rather than the temporary fallback, so it checks the graph that Complete will
                // produce.
                var child = entry != null && entry.HasDeclaredBase && entry.Slot == i ? entry.Candidate : bases[i];
                if (!ValidateGraph(child, visiting, done, ref budget, out reason)) return false;
            }
        }
        visiting.Remove(node); done.Add(node); return true;
    }

    public IReadOnlyList<Outcome> Complete()
    {
        if (finished) throw new InvalidOperationException("Conversion already finalized");
        // This is set before any work, so a later Capture or a second Complete throws even if this
        // call fails part way.
        finished = true;
        foreach (var entry in entries)
            entry.Candidate = entry.HasDeclaredBase ? FindCandidate(entry.Intended, out entry.Failure) : entry.Fallback;
        var invalid = new Dictionary<T, string>(new ReferenceComparer());
        foreach (var entry in entries)
        {
            int budget = 4096;
            if (!valid(entry.Clone)) { invalid.Add(entry.Clone, "clone-unavailable"); continue; }
            // Example: if a clone's own target was ambiguous, its reason is
            // "unmapped-dependency:ambiguous-target", and any clone that reaches it gets the same
            // reason.
            if (!ValidateGraph(entry.Clone, new HashSet<T>(new ReferenceComparer()), new HashSet<T>(new ReferenceComparer()), ref budget, out var reason))
                invalid.Add(entry.Clone, reason);
        }
        var result = new List<Outcome>();
        foreach (var entry in entries)
        {
            bool apply = !invalid.TryGetValue(entry.Clone, out var reason);
            var bases = apply && entry.HasDeclaredBase ? getBases(entry.Clone) : null;
            // Bases are read again here; if the array is now null or shorter than the slot, the
            // fallback stays.
            if (apply && entry.HasDeclaredBase && (bases == null || entry.Slot >= bases.Length)) { apply = false; reason = "clone-bases-changed"; }
            if (apply && entry.HasDeclaredBase) { var temp = (T[])bases.Clone(); temp[entry.Slot] = entry.Candidate; setBases(entry.Clone, temp); }
            var current = valid(entry.Clone) ? getBases(entry.Clone) : null;
            result.Add(new Outcome { Source = entry.Source, Clone = entry.Clone, Intended = entry.Intended,
                Fallback = entry.Fallback, Mapped = current != null && entry.Slot < current.Length ? current[entry.Slot] : null,
                Applied = apply && entry.HasDeclaredBase, Reason = apply ? (entry.HasDeclaredBase ? "verified" : "no-declared-base") : reason });
        }
        return result;
    }
}
