using UnityEngine;

namespace SYVADEX;

// Ticks the scan renderer each LateUpdate and reports its own destruction so
// the overlay bound to this driver can be detached.
internal sealed class ScanOverlayDriver : MonoBehaviour
{
    private void LateUpdate()
    {
        ScanRenderer.LateTick();
    }

    private void OnDestroy()
    {
        // Passes itself so the overlay can ignore the destruction of a driver that is not its own.
        ScanRenderer.OnOverlayDestroyed(this);
    }
}
