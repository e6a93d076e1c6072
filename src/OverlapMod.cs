/*
 * Holds one overlapping mod's package id and name, plus a key translated on demand into its
 * description.
 */
using Verse;

namespace SeldeTor;

public sealed class OverlapMod
{
    public readonly string PackageId;
    public readonly string Name;
    public readonly string WhatKey;

    public OverlapMod(string packageId, string name, string whatKey)
    {
        PackageId = packageId;
        Name = name;
        WhatKey = whatKey;
    }

    public string What => WhatKey.Translate();
}
