/*
 * Shared types for the hotbar: try-style delegates that read ammo, keys, spares and throwables,
 * cue flags, an enum naming who writes a slot, and the per-slot data and view structs. The
 * interfaces expose the slot source and the stock objects by index.
 */
using UnityEngine;

namespace SYVADEX;

/// <summary>
/// Try-pattern reader: returns false when the item has no ammo, and on true fills rounds and
/// capacity. The in modifier makes the delegate contravariant in the item type.
/// </summary>
internal delegate bool HotbarAmmoRead<in TItem>(TItem item, out int rounds, out int capacity);

internal delegate bool HotbarKeysRead(out string reload, out string throwKey);

internal delegate bool HotbarSpareRead<in TItem>(TItem item, out int spare);

/// <summary>
/// TIcon has no in modifier because the icon comes back through an out parameter.
/// </summary>
internal delegate bool HotbarThrowableRead<TIcon>(out TIcon icon, out int count, out bool held);

/// <summary>
/// A flags enum, so Row and Utility can be combined: Row | Utility is 3.
/// </summary>
[System.Flags]
internal enum HotbarSelectCue
{
    None = 0,
    Row = 1,
    Utility = 2
}

/// <summary>
/// Names the kind of event that last wrote to the hotbar, from a per-frame write through grab,
/// drop, place and destroy.
/// </summary>
internal enum HotbarWriter
{
    Frame,
    Switch,
    Grab,
    Drop,
    Place,
    Destroy
}

/// <summary>
/// Fed shows whether Rounds and Capacity were read, and Spared does the same for Spare.
/// </summary>
internal struct HotbarSlotFeed
{
    internal bool Fed;
    internal int Rounds;
    internal int Capacity;
    internal bool Spared;
    internal int Spare;
    internal bool Pulling;
    internal int Landed;
    internal int Needed;
}

/// <summary>
/// TSprite is constrained to a class, so an empty slot can hold a null Sprite.
/// </summary>
internal struct HotbarSlotView<TSprite> where TSprite : class
{
    public bool Occupied;
    public TSprite Sprite;
    public Color IconColor;
    public bool Selected;
    public float Pulse;
    public string KeyLabel;
}

internal interface IHotbarReadoutView
{
    bool DrawsReadout { get; }
}

/// <summary>
/// Slot methods take an index, and SelectedSlot tells which one is chosen. The utility slot has its
/// own separate properties.
/// </summary>
internal interface IHotbarSource<TSprite> where TSprite : class
{
    int SlotCount { get; }
    bool IsSlotIconShown(int slot);
    TSprite GetSlotSprite(int slot);
    Color GetSlotIconColor(int slot);
    int SelectedSlot { get; }
    bool IsUtilityIconShown { get; }
    TSprite UtilitySprite { get; }
    Color UtilityIconColor { get; }
    string UtilityKeyText { get; }
    bool IsHandsFull { get; }
    string HandsFullText { get; }
    float InventoryAlpha { get; }
}

/// <summary>
/// Main and utility objects are counted and fetched separately, each by its own index.
/// </summary>
internal interface IHotbarStockObjects<T> where T : class
{
    int MainCount { get; }
    T GetMain(int index);
    int UtilityCount { get; }
    T GetUtility(int index);
}
