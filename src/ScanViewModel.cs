/*
 * Holds one ScanSlot per stock scan element and one ScanTotal for the bound HUD, and passes the
 * controller's calls on to them. It also tracks ScanNodeLabelOverrides.Version so that on each
 * mirror pass every slot learns whether overrides changed since the previous pass.
 */
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

internal sealed class ScanViewModel
{
    private HUDManager _hud;
    private int _overrideVersion;
    private ScanSlot[] _slots = NoSlots;
    private ScanTotal _total;

    internal HUDManager Hud
    {
        get { return _hud; }
    }

    internal bool IsBound
    {
        get { return _hud is not null; }
    }

    internal int SlotCount
    {
        get { return _slots.Length; }
    }

    internal ScanSlot Slot(int index)
    {
        return _slots[index];
    }

    internal ScanTotal Total
    {
        get { return _total; }
    }

    internal void Bind(HUDManager hud)
    {
        // Rebinding the same HUD keeps the existing slots and their pending changes.
        if (ReferenceEquals(hud, _hud))
        {
            return;
        }

        Clear();
        if (hud == null)
        {
            return;
        }

        var elements = hud.scanElements;
        var count = elements == null ? 0 : elements.Length;
        // Slot indexes match positions in scanElements; a null element still gets a slot.
        _slots = count == 0 ? NoSlots : new ScanSlot[count];
        for (var i = 0; i < count; i++)
        {
            _slots[i] = new ScanSlot(i, elements[i]);
        }

        _total = new ScanTotal(hud.totalValueText, hud.scanInfoAnimator);
        // Snapshotting the version means the first Mirror forces no override re-read; slots
        // resolve overrides when a node is assigned to them.
        _overrideVersion = ScanNodeLabelOverrides.Version;
        _hud = hud;
    }

    // The node is assigned to the first slot whose element the stock map gives to it.
    internal void OnNodeAssigned(ScanNodeProperties node)
    {
        if (!IsBound || node is null)
        {
            return;
        }

        var map = _hud.scanNodes;
        if (map == null)
        {
            return;
        }

        // Linear search; a node that no slot's element maps to is ignored.
        for (var i = 0; i < _slots.Length; i++)
        {
            var slot = _slots[i];
            ScanNodeProperties owner;
            if (slot.Element is not null && map.TryGetValue(slot.Element, out owner) && ReferenceEquals(owner, node))
            {
                slot.Assign(node);
                return;
            }
        }
    }

    internal void Mirror()
    {
        if (!IsBound)
        {
            return;
        }

        var nodes = _hud.scanNodes;
        var version = ScanNodeLabelOverrides.Version;
        // The version is read once per pass so every slot sees the same flag.
        var overridesChanged = version != _overrideVersion;
        _overrideVersion = version;
        for (var i = 0; i < _slots.Length; i++)
        {
            _slots[i].Mirror(nodes, overridesChanged);
        }
    }

    internal void SyncVisibility()
    {
        for (var i = 0; i < _slots.Length; i++)
        {
            _slots[i].SyncVisibility();
        }
    }

    internal void MirrorTotal()
    {
        if (_total != null)
        {
            _total.Mirror();
        }
    }

    internal void Clear()
    {
        _hud = null;
        _slots = NoSlots;
        _total = null;
        _overrideVersion = 0;
    }

    private static readonly ScanSlot[] NoSlots = new ScanSlot[0];
}
