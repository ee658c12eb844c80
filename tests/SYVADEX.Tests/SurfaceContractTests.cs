/*
 * Drives hairline-theme surface code through hand-written fake views that record only the calls
 * each test asserts on. It covers contract-card replay into a view, the death capture's stage,
 * confirm and settle sequence feeding a log, and themed chat visibility when minimal and composing
 * at once.
 */
using System.Collections.Generic;
using System.Linq;
using SYVADEX.Themes.Hairline;
using UnityEngine;
using Xunit;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Tests
{
    public class SurfaceContractTests
    {
        /// <summary>
        /// Keeps objective writes in call order with their active flag and the last belt
        /// visibility; every other member does nothing.
        /// </summary>
        private sealed class CardView : IHudContractCardView
        {
            internal readonly List<(int Index, bool Active)> Objectives = new List<(int, bool)>();
            /// <summary>
            /// Stays null until SetBeltShown runs, so Assert.False below also proves that the call
            /// happened.
            /// </summary>
            internal bool? Belt;

            public RectTransform BeltDock => null;
            public float PreferredHeight => 0f;
            public bool HeightIsProvisional => false;
            public void SetTitle(string text, Sprite icon) { }
            public void SetObjective(int index, string text, HudCheckState state, bool active) => Objectives.Add((index, active));
            public void SetSide(string text, HudCheckState state, bool active) { }
            public void SetSideVisibleCharacters(int count) { }
            public void SetFault(string text, bool active) { }
            public void SetResult(string text, bool active) { }
            public void SetBeltShown(bool shown) => Belt = shown;
            public void PlayIntro() { }
            public void PlayHide() { }
        }

        private sealed class ChatView : IHudChatView
        {
            /// <summary>
            /// Each flag holds the last shown value pushed for that part of the chat.
            /// </summary>
            internal bool Chrome, HintShown, InputShown;

            public void SetLog(string text) { }
            public void SetInput(string text, bool shown) => InputShown = shown;
            public void SetChrome(bool shown) => Chrome = shown;
            public void SetHint(string text, bool shown) => HintShown = shown;
            public void SetAlpha(float alpha) { }
        }

        [Fact]
        public void ContractCardReplayWritesFourRowsAndShowsTheBeltOnlyWithText()
        {
            var view = new CardView();
            // Only one objective row is given, with text "x", and no other text is set.
            var state = new HudContractCardState { Objectives = new[] { new HudCheckRow { Text = "x" } } };

            HairlineContractCardReader.Replay(view, state, null);

            // Replay still writes all four slots in index order: slot 0 is active and the three
            // unfilled ones are written inactive rather than skipped.
            Assert.Equal(new[] { (0, true), (1, false), (2, false), (3, false) }, view.Objectives);
            Assert.False(view.Belt);
        }

        [Fact]
        public void DeathSettleLogsOnlyItemsNoLongerHeldInOrder()
        {
            var capture = new DeathScreenCapture();
            object kept = new object(), lost1 = new object(), lost2 = new object();
            // Items are staged against reference objects and confirmed before Settle, which is
            // what the sequence here is built on.
            capture.BeginStage(1, 3);
            capture.Stage(lost1, HudDeathItem.From("A", true, 10, false, null));
            capture.Stage(kept, HudDeathItem.From("B", true, 20, false, null));
            capture.Stage(lost2, HudDeathItem.From("C", false, 0, false, null));
            capture.Confirm();
            var log = new HudDeathLog();

            // The predicate reports only kept as still held, so A and C, the items no longer held,
            // are logged in the order they were staged.
            capture.Settle(reference => reference == kept, log);

            Assert.Equal(new[] { "A", "C" }, log.Items.Select(item => item.Name));
        }

        [Fact]
        public void ThemedChatKeepsThePlateWhileComposingEvenWhenMinimal()
        {
            var view = new ChatView();

            // Composing wins over minimal for the plate and the input line, while the hint stays
            // hidden.
            ChatMinimal.PushThemed(view, minimal: true, composing: true, "log", "hint", "input", 1f);

            Assert.True(view.Chrome);
            Assert.False(view.HintShown);
            Assert.True(view.InputShown);
        }
    }
}
