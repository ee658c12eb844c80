using System;
using BepInEx.Configuration;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Immersive
{
    // <summary>
    // How the immersive theme takes ownership of the two stock chat lines.  A @ref VisorStockLeaves reads
    // each line back through @ref Find and draws it in the frame, while the stock plates and input field
    // are held by a @ref ChatStockMinimal, so the field stays the stock one.
    // </summary>
    internal static class VisorChatStock
    {
        // The node order Find answers for.
        private const Int32 Log = 0, Indicator = 1;

        internal static HudSurfaceAttachment Claim(Transform stockRoot)
        {
            // A null root claims nothing, so the caller gets null instead of an attachment.
            return stockRoot != null ? new ChatClaim(stockRoot) : null;
        }

        private static Transform Find(Transform root, Int32 node)
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null)
            {
                return null;
            }

            // Node 0 reads the chat log and node 1 the typing indicator. Any other node answers
            // null.
            TMPro.TextMeshProUGUI message = node == Indicator ? hud.typingIndicator : node == Log ? hud.chatText : null;
            TMPro.TMP_InputField input = hud.chatTextField;
            // A line that holds the input field under it is not taken, so the leaves never take a
            // node that carries the stock field.
            return message != null && (input == null || !input.transform.IsChildOf(message.transform)) ? message.transform : null;
        }

        private sealed class ChatClaim : HudSurfaceAttachment
        {
            private readonly Transform _root;
            private readonly VisorStockLeaves _leaves;
            private bool _disposed;
            private readonly ChatStockMinimal _platesAndField = new ChatStockMinimal();

            internal ChatClaim(Transform root)
            {
                _root = root;
                // Two nodes, Log and Indicator, in the order Find answers them.
                _leaves = new VisorStockLeaves(root, 2, Find);
                HidePlatesAndField();
            }

            public override void Refresh()
            {
                if (_disposed)
                {
                    return;
                }

                _leaves.Refresh();
                // The hold is applied again on every refresh, because the HUD can come and go
                // between refreshes.
                HidePlatesAndField();
            }

            public override void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                // This is marked first, so a second Dispose and any later Refresh return at once.
                _disposed = true;
                _leaves.Dispose();
                _platesAndField.Release();
            }

            // The field and the host backing, handed to the stock minimal hold; released while no HUD stands.
            private void HidePlatesAndField()
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null)
                {
                    // With no HUD the hold lets go. The next Refresh that finds a HUD applies it
                    // again.
                    _platesAndField.Release();
                    return;
                }

                _platesAndField.Apply(_root, hud.chatText, hud.chatTextField, true);
            }
        }
    }

}
