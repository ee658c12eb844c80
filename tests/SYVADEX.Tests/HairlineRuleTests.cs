/*
 * Tests the Hairline theme's belt docking rules against a plain in-memory tree, so no Unity
 * objects are needed. Node and Nodes stand in for transforms through IHairlineDockNodes, and Belt
 * records each call the registry makes on it, in order. The last two tests check pure lookup rules
 * for the ammo row marks and the player-menu fit order.
 */
using System.Collections.Generic;
using SYVADEX.Themes.Hairline;
using SYVADEX.Themes.Shared;
using Xunit;

namespace SYVADEX.Tests
{
    public class HairlineRuleTests
    {
        /// <summary>
        /// A bare tree node; Add sets Parent before listing the child, so ParentOf and
        /// SiblingIndexOf always agree for nodes built through it.
        /// </summary>
        private sealed class Node
        {
            internal Node Parent;
            internal readonly List<Node> Children = new List<Node>();
            internal string Name;

            internal Node Add(Node child)
            {
                child.Parent = this;
                Children.Add(child);
                return child;
            }
        }

        private sealed class Nodes : IHairlineDockNodes<Node>
        {
            public Node ParentOf(Node node) => node.Parent;
            public int SiblingIndexOf(Node node) => node.Parent.Children.IndexOf(node);
            public int ChildCountOf(Node node) => node.Children.Count;
            /// <summary>
            /// Every node counts as alive here, so placement always treats its stock parent as
            /// still present.
            /// </summary>
            public bool Alive(Node node) => true;

            public void SetParent(Node node, Node parent)
            {
                // The node is taken out of its old parent's list first, so it is never listed
                // under two parents.
                node.Parent?.Children.Remove(node);
                parent.Add(node);
            }

            public void SetSiblingIndex(Node node, int index)
            {
                // Remove comes before Insert, so the index is read in the list without the node;
                // an index past the remaining count would throw.
                node.Parent.Children.Remove(node);
                node.Parent.Children.Insert(index, node);
            }
        }

        private sealed class Belt : IHairlineBeltDockable<Node>
        {
            internal readonly List<string> Log = new List<string>();
            internal HairlineBeltDockRegistry<Node> Registry;
            public Node Card { get; set; }
            public void DockInto(Node dock) => Log.Add("dock " + dock.Name);
            /// <summary>
            /// Undock logs what the registry offers for the card at the moment it is called, which
            /// shows whether the old offer is dropped before the belt is undocked.
            /// </summary>
            public void Undock() => Log.Add("undock, card offers " + (Registry.DockFor(Card) == null ? "nothing" : "a dock"));
        }

        [Fact]
        public void PlacementReturnsBeltToItsStockPlaceClampedToTheChildrenLeft()
        {
            var stock = new Node();
            stock.Add(new Node());
            // The belt sits at stock index 1, between two siblings.
            var belt = stock.Add(new Node());
            var gone = stock.Add(new Node());
            var dock = new Node();
            var handBacks = 0;
            // The callback counts hand-backs; one successful Return is expected to call it once.
            var placement = new HairlineBeltPlacement<Node>(new Nodes(), belt, () => handBacks++);

            Assert.True(placement.MoveInto(dock));
            Assert.Same(dock, belt.Parent);
            stock.Children.Remove(gone);
            // Removing both siblings leaves stock empty, so the saved index 1 has to be clamped to
            // 0 when the belt goes back.
            stock.Children.RemoveAt(0);

            Assert.True(placement.Return());
            Assert.Same(stock, belt.Parent);
            Assert.Equal(new[] { belt }, stock.Children);
            Assert.Equal(1, handBacks);
            Assert.Null(placement.Dock);
            // With no dock left, a second Return reports false.
            Assert.False(placement.Return());
        }

        [Fact]
        public void RegistryDocksJoinedBeltsAndUndocksThemAfterTheDockIsGone()
        {
            var registry = new HairlineBeltDockRegistry<Node>();
            var card = new Node();
            var first = new Node { Name = "first" };
            var second = new Node { Name = "second" };
            var belt = new Belt { Card = card, Registry = registry };

            // The belt joins before any offer, so each offer for its card reaches it.
            registry.Join(belt);
            registry.Offer(card, first);
            // A second offer for the same card undocks from the first dock, with the card already
            // showing no dock, before docking into the second.
            registry.Offer(card, second);
            // Withdraw undocks the belt and leaves the card with no dock.
            registry.Withdraw(card);

            Assert.Equal(new[]
            {
                "dock first",
                "undock, card offers nothing",
                "dock second",
                "undock, card offers nothing"
            }, belt.Log);
        }

        [Fact]
        public void AmmoRowLoneSliceCarriesBothMarks()
        {
            // The flag swaps the marks: true puts the opening mark on Throwable and the closing
            // one on Ammo, false the reverse.
            Assert.Equal(HairlineAmmoSlice.Throwable, HairlineAmmoLook.OpeningMarkSlice(true));
            Assert.Equal(HairlineAmmoSlice.Ammo, HairlineAmmoLook.ClosingMarkSlice(true));
            Assert.Equal(HairlineAmmoSlice.Ammo, HairlineAmmoLook.OpeningMarkSlice(false));
            Assert.Equal(HairlineAmmoSlice.Throwable, HairlineAmmoLook.ClosingMarkSlice(false));
        }

        [Fact]
        public void PlayerMenuFitOrderRisesWithSeverityAndNoneIsKeep()
        {
            // Worse returns the more severe of two fits: AutoSize outranks DropSpacing, and
            // DropSpacing outranks Keep.
            Assert.Equal(PlayerMenuFit.AutoSize, PlayerMenuFitRule.Worse(PlayerMenuFit.AutoSize, PlayerMenuFit.DropSpacing));
            Assert.Equal(PlayerMenuFit.DropSpacing, PlayerMenuFitRule.Worse(PlayerMenuFit.Keep, PlayerMenuFit.DropSpacing));
            Assert.Equal(PlayerMenuFit.Keep, default(PlayerMenuFit));
            // None is the same value as Keep and as the enum default, so an unset fit means keep.
            Assert.Equal(PlayerMenuFit.Keep, PlayerMenuFit.None);
        }
    }
}
