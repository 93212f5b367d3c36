/*
 * Holds an eight-character id cut from a new GUID, a From/To range of longs, and a root string.
 */
using App.Resources;
using System;

namespace Flow.Terminal.Controls;

public sealed class CustomVp
{
    public string Id { get; set; } = Guid.NewGuid().ToString(StringTable.GuidFormat())[..8];
    public long From { get; set; }
    public long To { get; set; }
    public string Root { get; set; } = StringTable.Empty();
}
