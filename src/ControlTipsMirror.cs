/*
 * Enums for the control-tips display mode and which root view shows them.
 */
namespace SYVADEX;

internal enum ControlTipsMode
{
    Vanilla,
    Never,
    Always
}

internal enum ControlTipsRootView
{
    None,
    Reticle,
    Prompt
}
