/*
 * Stores assets under keys of the form "scope:id" in lower case, with the scope taken from the
 * subclass.
 */
using System;
using System.Collections.Generic;

public abstract class ScopedAssetRegistry<T>
{
    protected Dictionary<string, T> registry = new();

    protected abstract string Scope { get; }

    public string GetScopedId(string id) => $"{Scope}:{id.ToLowerInvariant()}";

    public T Get(string id)
    {
        // An id containing a colon counts as already scoped, so "Relic:Ring" looks up
        // "relic:ring"; "Ring" looks up Scope plus ":ring".
        string key = id.Contains(":") ? id.ToLowerInvariant() : GetScopedId(id);
        return registry.TryGetValue(key, out var value) ? value : default;
    }

    public bool Contains(string id) => registry.ContainsKey(GetScopedId(id));
    public IEnumerable<T> All => registry.Values;
}
