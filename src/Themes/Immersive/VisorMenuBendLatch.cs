namespace SYVADEX.Themes.Immersive;

// Fault and deferred-restore flags shared by every bend life. `Root` latches
// a fault for one root; a new root started on the frame the faulted one was
// disposed inherits it. `DeferredRoot` marks a root whose flat restore is
// still pending.
internal sealed class VisorMenuBendLatch
{
    /// <summary>
    /// One instance for all lives, so a fault outlives the life that raised it.
    /// </summary>
    internal static readonly VisorMenuBendLatch Shared = new VisorMenuBendLatch();

    private const int NotDisposed = -1;

    internal int Root { get; private set; }
    internal int DeferredRoot { get; private set; }
    internal int Frame { get; private set; } = NotDisposed;

    internal void Set(int root)
    {
        Root = root;
        Frame = NotDisposed;
    }

    // Records the frame the latched root was disposed on.
    internal void Disposed(int root, int frame)
    {
        // Root 0 means nothing is latched.
        if (Root != 0 && Root == root)
        {
            Frame = frame;
        }
    }

    // Returns whether a fault latched carries into this frame, and drops one
    // left over from an earlier frame.
    internal bool StartsFaulted(int root, int frame)
    {
        if (Root == 0)
        {
            return false;
        }
        if (Root == root)
        {
            return true;
        }
        // The faulted root was disposed this frame, so the new root takes over its fault.
        if (Frame == frame)
        {
            Root = root;
            return true;
        }
        // A fault from an earlier frame is dropped.
        Root = 0;
        Frame = NotDisposed;
        return false;
    }

    internal void Defer(int root)
    {
        DeferredRoot = root;
    }

    internal void DeferredRan(int root)
    {
        if (DeferredRoot == root)
        {
            DeferredRoot = 0;
        }
    }
}
