using System;

namespace SYVADEX.Themes.Immersive;

// Drives one bend host through its states. Every engine call goes through
// IVisorMenuBendHost, so this class makes none itself.
internal sealed class VisorMenuBendLife
{
    internal VisorMenuBendLife(IVisorMenuBendHost host, VisorMenuBendLatch latch, int root, Func<float, bool> gate)
    {
        _host = host;
        _latch = latch;
        _root = root;
        _gate = gate;
        Scopes = new VisorMenuBendScopes(host);
    }

    internal VisorMenuBendState State { get; private set; }
    internal bool Bent => State == VisorMenuBendState.Bent;
    internal VisorMenuBendScopes Scopes { get; }

    // Starts faulted when the shared latch carries a fault for this root;
    // otherwise asks the host to attach.
    internal void Begin()
    {
        if (_latch.StartsFaulted(_root, _host.Frame))
        {
            State = VisorMenuBendState.Faulted;
            return;
        }
        RequestAttach();
    }

    // Answers an attach request: reads the map and the gate, then ensures the
    // patches, swaps the raycasters, turns masks off, checks the native state
    // and adopts the menu.
    internal void Attach()
    {
        // RequestAttach sets _elementLive, and clearing it answers each request at most once.
        if (_ended || !_elementLive)
        {
            return; // ended, or no attach was requested
        }
        _elementLive = false;
        if (State != VisorMenuBendState.Off)
        {
            return;
        }
        if (_restoreQueued || _latch.DeferredRoot == _root)
        {
            // A restore is still pending; wait for it.
            _waiting = true;
            return;
        }
        string step = "map";
        try
        {
            // The life stays Off and waiting, and Settle retries.
            if (_host.ReadMap() != VisorMenuBendMapKind.Good || !GateOpen())
            {
                _waiting = true;
                return;
            }
            // Set before the first engine change, so a fault partway through restores whatever was
            // partly applied.
            _applied = true;
            step = "patches";
            _host.EnsurePatches();
            step = "raycasters";
            _host.SwapRaycasters();
            step = "masks";
            _host.MasksOff();
            step = "native check";
            if (!_host.NativeClean())
            {
                Fault(NativeStillSet);
                return;
            }
            step = "adopt";
            _host.Adopt();
        }
        catch (Exception e)
        {
            Fault(step + ": " + e.Message);
            return;
        }
        // The host calls may have faulted this life; only Off moves to Bent.
        if (State == VisorMenuBendState.Off)
        {
            State = VisorMenuBendState.Bent;
            _attachedOnce = true;
        }
    }

    // The per-frame step. A restore queued behind an open scope runs here
    // once the scopes are at a safe point.
    internal void Tick()
    {
        // _ticking blocks re-entry from host calls made inside Settle.
        if (_ended || _ticking)
        {
            return;
        }
        _ticking = true;
        try
        {
            Settle();
        }
        finally
        {
            _ticking = false;
            // Runs after Settle even when Settle throws.
            if (_restoreQueued && Scopes.AtSafePoint)
            {
                Restore();
            }
        }
    }

    private void Settle()
    {
        // A faulted life stays faulted. An Off life acts only while waiting with no restore
        // queued.
        if (State == VisorMenuBendState.Faulted || State == VisorMenuBendState.Off && (!_waiting || _restoreQueued))
        {
            return;
        }
        string step = "map";
        try
        {
            var map = _host.ReadMap();
            // Only after a first attach; before that, an invalid map just keeps the life waiting.
            if (map == VisorMenuBendMapKind.Invalid && _attachedOnce)
            {
                Fault("invalid map");
                return;
            }
            if (State == VisorMenuBendState.Off)
            {
                // Attach again once the map is good and the gate is open.
                if (map == VisorMenuBendMapKind.Good && GateOpen())
                {
                    _waiting = false;
                    RequestAttach();
                }
                return;
            }
            // An empty map or a closed gate releases the bend until they return.
            if (map == VisorMenuBendMapKind.Empty || !GateOpen())
            {
                Pause();
                return;
            }
            step = "identity walk";
            _host.Adopt();
            // Adopt and Movers can fault through the host, so Bent is checked again.
            if (!Bent)
            {
                return;
            }
            step = "re-mesh";
            Scopes.EnterDirect();
            try
            {
                _host.Movers();
            }
            finally
            {
                // In finally so the direct scope closes even when Movers throws.
                Scopes.ExitDirect();
            }
            if (!Bent)
            {
                return;
            }
            step = "native check";
            if (!_host.NativeClean())
            {
                Fault(NativeStillSet);
            }
        }
        catch (Exception e)
        {
            Fault(step + ": " + e.Message);
        }
    }

    internal void Fault(string reason)
    {
        if (_ended)
        {
            return;
        }
        // Latch and log only the first fault.
        if (State != VisorMenuBendState.Faulted)
        {
            State = VisorMenuBendState.Faulted;
            _latch.Set(_root);
            _host.Log(FaultLine + reason);
        }
        // A restore that is already running is not started again.
        if (!_restoring)
        {
            // Detach, Restore and RunDeferredRestore hold _restoring while their steps run.
            RequestRestore();
        }
    }

    // Ends this life. Restores at once when it is safe; inside an open scope it
    // undoes what it can and schedules the flat restore for later.
    internal void Detach()
    {
        if (_ended)
        {
            return;
        }
        // Set first, so Fault, Tick and Attach return from here on.
        _ended = true;
        if (State == VisorMenuBendState.Bent)
        {
            State = VisorMenuBendState.Off;
        }
        // Lets a root started this frame inherit a latched fault.
        _latch.Disposed(_root, _host.Frame);
        if (_restoring)
        {
            return; // a restore is already running
        }
        if (!_applied || Scopes.AtSafePoint)
        {
            Restore();
            return;
        }
        _host.Log(ScopeRestoreLine);
        _restoreQueued = false; // the deferred restore takes over
        _applied = false;
        // Held while these steps run, so faults they raise do not request another restore.
        _restoring = true;
        Run(Step.EndInteractions);
        // Inside a raycast, RunDeferredRestore swaps the raycasters back later; masks go back now
        // instead.
        if (Scopes.InRaycast)
        {
            _raycastersDeferred = true;
            Run(Step.MasksOn);
        }
        else
        {
            Run(Step.RaycastersBack);
        }
        Run(Step.HooksOff);
        _elementLive = false;
        _deferred = true;
        // Makes Attach wait until RunDeferredRestore has run for this root.
        _latch.Defer(_root);
        Run(Step.DeferFlat);
        _restoring = false;
    }

    // Runs the flat restore that Detach scheduled.
    internal void RunDeferredRestore()
    {
        if (!_deferred)
        {
            return; // nothing scheduled, or it already ran
        }
        // Cleared first, so the flat restore runs at most once.
        _deferred = false;
        _latch.DeferredRan(_root);
        _restoring = true;
        RestoreFlat();
        if (_raycastersDeferred)
        {
            _raycastersDeferred = false;
            Run(Step.RaycastersBack);
        }
        _restoring = false;
    }

    // Puts the masks back ahead of a stock answer while a restore is queued.
    internal void BeforeStockAnswer()
    {
        if (!_restoreQueued || _masksBack)
        {
            return;
        }
        // Runs once per queued restore; Restore clears _masksBack.
        _masksBack = true;
        Run(Step.MasksOn);
    }

    // Asks the gate only when the scale has changed.
    private bool GateOpen()
    {
        float scale = _host.MenuScale;
        if (scale != _scale)
        {
            _scale = scale;
            _gateOpen = _gate(scale);
        }
        return _gateOpen;
    }

    private void RequestAttach()
    {
        _elementLive = true;
        try
        {
            _host.RequestAttach();
        }
        catch (Exception e)
        {
            Fault("attach request: " + e.Message);
        }
    }

    // Releases the bend; Settle may attach it again later.
    private void Pause()
    {
        State = VisorMenuBendState.Off;
        _waiting = true;
        RequestRestore();
    }

    private void RequestRestore()
    {
        // Nothing applied and no attach outstanding, so there is nothing to undo.
        if (!_applied && !_elementLive)
        {
            return;
        }
        if (Scopes.AtSafePoint)
        {
            Restore();
            return;
        }
        // Tick runs it once the scopes reach a safe point.
        _restoreQueued = true;
    }

    private void Restore()
    {
        _restoreQueued = false;
        _masksBack = false;
        if (_applied)
        {
            // Cleared before the steps, so the same restore is not started twice.
            _applied = false;
            _restoring = true;
            Run(Step.EndInteractions);
            RestoreFlat();
            Run(Step.RaycastersBack);
            Run(Step.HooksOff);
            _restoring = false;
        }
        else if (_elementLive)
        {
            // An attach was requested but nothing was applied, so only the hooks go.
            Run(Step.HooksOff);
        }
        _elementLive = false;
    }

    // Masks go back before the meshes are made flat.
    private void RestoreFlat()
    {
        Run(Step.MasksOn);
        Scopes.EnterDirect();
        try
        {
            Run(Step.GraphicsFlat);
            Run(Step.TextsFlat);
        }
        finally
        {
            Scopes.ExitDirect();
        }
    }

    // Step failures are caught; only the first one is logged.
    private void Run(Step step)
    {
        // A failing step is swallowed so the later steps still run.
        try
        {
            switch (step)
            {
                case Step.EndInteractions:
                    _host.EndInteractions();
                    break;
                case Step.MasksOn:
                    _host.MasksOn();
                    break;
                case Step.GraphicsFlat:
                    _host.GraphicsFlat();
                    break;
                case Step.TextsFlat:
                    _host.TextsFlat();
                    break;
                case Step.RaycastersBack:
                    _host.RaycastersBack();
                    break;
                case Step.HooksOff:
                    _host.HooksOff();
                    break;
                case Step.DeferFlat:
                    _host.ScheduleDeferredRestore();
                    break;
            }
        }
        catch (Exception e)
        {
            if (_stepFailureLogged)
            {
                return;
            }
            _stepFailureLogged = true;
            _host.Log(StepFailureLine + step + ": " + e.Message);
        }
    }

    internal const string FaultLine = "[SYVADEX] Menu bend off: ";
    internal const string ScopeRestoreLine = "[SYVADEX] Menu bend restored inside a geometry or raycast scope; the rest of its restore follows after the canvas update.";
    internal const string StepFailureLine = "[SYVADEX] Menu bend restore step failed: ";
    private const string NativeStillSet = "native clip or cull still set after the check";

    private readonly IVisorMenuBendHost _host;
    private readonly VisorMenuBendLatch _latch;
    private readonly Func<float, bool> _gate;
    private readonly int _root;

    private bool _gateOpen;
    private bool _elementLive;
    private bool _applied;
    private bool _waiting;
    private bool _restoreQueued;
    private bool _deferred;
    private bool _raycastersDeferred;
    private bool _masksBack;
    private bool _attachedOnce;
    private bool _restoring, _ticking, _ended;
    private bool _stepFailureLogged;
    // NaN compares unequal to every real scale, so the first frame always reads.
    private float _scale = float.NaN;

    private enum Step { EndInteractions, MasksOn, GraphicsFlat, TextsFlat, RaycastersBack, HooksOff, DeferFlat }
}
