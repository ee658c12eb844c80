/*
 * Checks the Immersive visor theme's rules mostly without a running HUD. The player-menu placement
 * writes scale, position and width to a target and records the old values in a restore ledger that
 * can put them back. The other tests read static tables and small models directly: lines, radar
 * styles, the round-end crew ladder, frame marks, pulls and fit, the moon and contract cards, and
 * keycap pictures. The last two check the surface registry's choice of renderer and a renderer's
 * refusal of a plain transform.
 */
using SYVADEX.Themes;
using SYVADEX.Themes.Immersive;
using Xunit;

namespace SYVADEX.Tests
{
    public class ImmersiveRuleTests
    {
        /// <summary>
        /// In-memory menu target whose start values (mode 1, factor 1, position 5,6, width 1000)
        /// let a test tell written values from restored ones.
        /// </summary>
        private sealed class Targets : IVisorPlayerMenuTargets
        {
            public object Scaler { get; } = new object();
            public object Panel { get; } = new object();
            public bool ScalerAlive => true;
            public bool PanelAlive => true;
            public int ScaleMode { get; set; } = 1;
            public float ScaleFactor { get; set; } = 1f;
            public VisorMenuPoint Position { get; set; } = new VisorMenuPoint(5f, 6f);
            public float Width { get; set; } = 1000f;
        }

        [Fact]
        public void PlacementPutsOneCanvasUnitOnOneFrameUnitAtTheGlassOriginAndTheLedgerPutsItBack()
        {
            var ledger = new HudStockRestoreLedger();
            var targets = new Targets();
            var placement = new VisorPlayerMenuPlacement(ledger, targets, true, false);

            // The first Update writes mode 0, factor 2 and position (100, 25) to the targets and
            // reports true.
            Assert.True(placement.Update(1000f, 500f, 1.5f, 2f, 400f, 1600f, 900f, 1f));
            Assert.Equal(0, targets.ScaleMode);
            Assert.Equal(2f, targets.ScaleFactor);
            Assert.Equal(100f, targets.Position.X);
            Assert.Equal(25f, targets.Position.Y);
            // The same arguments again report false, as nothing needs writing.
            Assert.False(placement.Update(1000f, 500f, 1.5f, 2f, 400f, 1600f, 900f, 1f));

            // The ledger puts back the mode, factor and position the targets held before the first
            // write.
            ledger.RestoreAll();
            Assert.Equal(1, targets.ScaleMode);
            Assert.Equal(1f, targets.ScaleFactor);
            Assert.Equal(5f, targets.Position.X);
        }

        [Fact]
        public void PlacementShrinksTheScaleSoTheWholePanelStaysOnScreen()
        {
            var targets = new Targets();
            // A factor of 2 would make the 1000-wide panel 2000 wide on a 1600-wide screen; 1600 /
            // 1000 gives the 1.6 expected.
            new VisorPlayerMenuPlacement(new HudStockRestoreLedger(), targets, false, false)
                .Update(0f, 0f, 2f, 2f, 1000f, 1600f, 900f, 1f);
            Assert.Equal(1.6f, targets.ScaleFactor);
            // The position stays at its start value of 5 in this setup.
            Assert.Equal(5f, targets.Position.X);
        }

        [Fact]
        public void ReflowingWidthFollowsTheGlassSpreadLessTheLargestPullOnEachSide()
        {
            var targets = new Targets();
            var placement = new VisorPlayerMenuPlacement(new HudStockRestoreLedger(), targets, true, true);
            // One pull for each of the six frame groups; only the first (10) and the fifth (-50)
            // are non-zero, and the call reports a change.
            Assert.True(placement.UpdateWidth(3f, 2f, new[] { 10f, 0f, 0f, 0f, -50f, 0f }));
            Assert.Equal((1000f - 100f) * 1.5f, targets.Width);
        }

        [Fact]
        public void BrowSlopeIsTheVitalsTrackLeanAnywhere()
        {
            // The brow line's slope at an arbitrary x equals the vitals lean, and the health
            // number uses the same lean.
            Assert.Equal(VisorVitalsTexts.Lean, VisorLine.Brow(7f).Slope(300f));
            Assert.Equal(VisorVitalsTexts.Lean, VisorHealthNumber.Slope);
        }

        [Fact]
        public void OnlyTheEnemyContactWarns()
        {
            Assert.True(VisorRadarTable.Style(VisorRadarMark.Enemy).Warning);
            Assert.False(VisorRadarTable.Style(VisorRadarMark.Teammate).Warning);
            // The radar's in-curve runs from 0 to 1.
            Assert.Equal(new[] { 0f, 1f }, VisorRadarTable.CurveIn);
        }

        [Fact]
        public void CrewLadderRunsLoosestFirstAndEndsCountingInTwoColumns()
        {
            var ladder = VisorRoundEndTable.CrewLadder;
            // The first rung lays the crew in a single column.
            Assert.Equal(1, ladder[0].Columns);
            // Each rung has a smaller pitch than the one before it, so the ladder tightens as it
            // goes.
            for (int i = 1; i < ladder.Length; i++) Assert.True(ladder[i].Pitch < ladder[i - 1].Pitch);
            Assert.Equal(VisorRoundEndNotes.Count, ladder[ladder.Length - 1].Notes);
            // A paired step's status clears the paired name's measure: 32.538 + 216.703 + 13.015.
            Assert.True(ladder[ladder.Length - 1].StatusOffset > 262.256f);
        }

        [Fact]
        public void CardinalCompassMarksCarryTheLetters()
        {
            // Sized to MaxMarks, since BuildMarks fills the array and returns how many marks it
            // wrote.
            var marks = new VisorFrameMark[VisorFrameLayout.MaxMarks];
            int count = VisorFrameLayout.BuildMarks(0f, float.MaxValue, marks);
            int letters = 0;
            for (int i = 0; i < count; i++) if (marks[i].Kind == VisorFrameMarkKind.Letter) letters++;
            // ±52.5° around north holds 315, 0 and 45.
            Assert.Equal(3, letters);
        }

        [Fact]
        public void BandOverLiftsThroughTheBandBit()
        {
            // Masking with Band tests that bit alone, so other lifts set by the call don't affect
            // the check.
            Assert.NotEqual(VisorHudLifts.None, VisorHudLightSlots.Lifts(false, false, true) & VisorHudLifts.Band);
        }

        [Fact]
        public void FrameGroupsIndexTheSixPullsAndNoneJoinsNothing()
        {
            var pulls = new VisorFramePulls();
            // Joining with group None adds nothing to the pulls.
            pulls.Join(new object(), null, VisorFrameGroup.None, false);
            Assert.Equal(0, pulls.Count);
            // Take maps the six values to the groups in order, Chat first and ControlTips last.
            Assert.True(pulls.Take(1f, new[] { 1f, 2f, 3f, 4f, 5f, 6f }));
            Assert.Equal(1f, pulls.Pull(VisorFrameGroup.Chat));
            Assert.Equal(6f, pulls.Pull(VisorFrameGroup.ControlTips));
        }

        [Fact]
        public void MoonCardPiecesIndexTheCardsColumns()
        {
            var card = new VisorMoonCardModel();
            // A fresh card already shows LANDING, and each piece has its own fixed cap.
            Assert.Equal("LANDING", card.Text(VisorMoonCardPiece.Landing));
            Assert.Equal(64f, VisorMoonCardModel.Cap(VisorMoonCardPiece.Number));
            Assert.Equal(26f, VisorMoonCardModel.Cap(VisorMoonCardPiece.Name));
            // SetHeader splits the header at the space into the number and the name pieces.
            card.SetHeader("12 TITAN");
            Assert.Equal("12", card.Text(VisorMoonCardPiece.Number));
            Assert.Equal("TITAN", card.Text(VisorMoonCardPiece.Name));
        }

        [Fact]
        public void FrameGroupsFollowTheFitTableRows()
        {
            // Edge values come from the fit table rows; MoonCard sits on the left and ControlTips
            // on the right.
            Assert.Equal(17.333334f, VisorFrameFit.Edge(VisorFrameGroup.Radar));
            Assert.Equal(2606.3f, VisorFrameFit.Edge(VisorFrameGroup.ContractCard));
            Assert.True(VisorFrameFit.IsLeft(VisorFrameGroup.MoonCard));
            Assert.False(VisorFrameFit.IsLeft(VisorFrameGroup.ControlTips));
        }

        [Fact]
        public void ContractCardStartsHiddenAndItsLineFieldsClearTitleAndTimer()
        {
            var card = new VisorContractCardModel();
            // A new card is Hidden until Bind moves it to Empty.
            Assert.Equal(VisorContractPhase.Hidden, card.Phase);
            card.Bind();
            Assert.Equal(VisorContractPhase.Empty, card.Phase);
            Assert.Equal(VisorContractFields.None, VisorContractCardModel.LineField(0) & (VisorContractFields.Title | VisorContractFields.Timer));
        }

        [Fact]
        public void CrosshairTipReadsInTheTipColumnsLabelStyle()
        {
            // The crosshair tip copies the tips label's cap and spacing but is left-aligned.
            Assert.Equal(VisorTipsTable.Label.Cap, VisorCrosshairTable.TipLabel.Cap);
            Assert.Equal(VisorTipsTable.Label.Spacing, VisorCrosshairTable.TipLabel.Spacing);
            Assert.Equal(VisorAlign.Left, VisorCrosshairTable.TipLabel.Align);
        }

        [Fact]
        public void KeycapPictureIsThreeSlicesRoundItsInkWithTheCaptionCentred()
        {
            var quads = new VisorTipQuad[4];
            int count = 0;
            // The key's ink runs from 100 to 150; three quads are expected, the first starting
            // left of 100 and the last ending right of 150, with the caption centred at (100 +
            // 150) / 2 = 125.
            var key = VisorTipSheet.Picture(new VisorStraightLine(100f, 200f, 0.1f), VisorTipCell.Keycap, 100f, 150f, "SPACE", quads, ref count);
            Assert.Equal(3, count);
            Assert.True(quads[0].X0 < 100f && quads[2].X1 > 150f);
            Assert.Equal(125f, key.Text.X);
            Assert.True(key.InkTopLeft < key.InkBottomLeft);
            // A mouse cell with a null caption draws a single quad and leaves the text empty.
            var mouse = VisorTipSheet.Picture(new VisorStraightLine(0f, 0f, 0f), VisorTipCell.MouseL, 0f, 20.61f, null, quads, ref count);
            Assert.Equal(1, mouse.QuadCount);
            Assert.Equal(string.Empty, mouse.Text.Text);
        }

        [Fact]
        public void KeyPictureReadsOnceAndCutsItsCaptionToANarrowerWidth()
        {
            var key = new VisorKeyPicture();
            // Every character measures ten units, so "Space" is 50 wide.
            VisorTextWidth tenEach = (string text, in VisorText style) => text.Length * 10f;
            Assert.True(key.SetLabel("Space", false, true, tenEach, "…", null));
            // Setting the same label again returns false, as nothing changed.
            Assert.False(key.SetLabel("Space", false, true, tenEach, "…", null));
            // The key's width is the 50-unit caption plus KeyPadding.
            Assert.Equal(50f + VisorTipsTable.KeyPadding, key.Width, 3);
            // Laid into a 40-unit span, narrower than the caption plus padding, the caption is cut
            // to one letter and the ellipsis.
            key.Lay(new VisorStraightLine(0f, 0f, 0f), 0f, 40f, tenEach, "…");
            Assert.Equal("S…", key.Text.Text);
        }

        [Fact]
        public void ContractCardAndRadarAreDrawnByTheirOwnRenderers()
        {
            // Scans the assembly that holds ImmersiveSurfaces, with a predicate that always
            // returns true.
            var registry = ImmersiveSurfaceRegistry.Scan(() => true, typeof(ImmersiveSurfaces).Assembly);
            Assert.IsType<VisorFrameContractRenderer>(registry.For(ZENRIRIXCompany.Experience.UITheme.HudSurface.ContractCard));
            Assert.IsType<VisorFrameRadarRenderer>(registry.For(ZENRIRIXCompany.Experience.UITheme.HudSurface.MinimapViewport));
        }

        [Fact]
        public void PlayerMenuRendererRefusesARootThatIsNoRectTransform()
        {
            var root = new UnityEngine.GameObject("NotAMenu");
            // A plain GameObject's transform is not a RectTransform, so Attach throws; the object
            // is destroyed afterwards.
            Assert.Throws<System.ArgumentException>(() => new VisorPlayerMenuRenderer().Attach(root.transform));
            UnityEngine.Object.DestroyImmediate(root);
        }
    }
}
