/*
 * Builds lists of stock round-end objects as slash-separated paths under a card root. Endgame
 * locates the level-up and penalty roots, the level meter, the XP counter and the level text
 * through the live HUD. It falls back to fixed names when a node is missing or not under the card,
 * keeps each path once, and adds fixed extra lists. GameOver hands back one shared fixed list and
 * ignores its card root.
 */
using System.Collections.Generic;
using UnityEngine;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX.Themes.Hairline;

// The stock parts of both round-end panels that the theme takes over.
internal static class HairlineRoundEndStock
{
    internal const string ReportPage = "Text";

    private const string LevelUpName = "LevelUp";
    private const string PenaltyName = "Penalty";
    private const string LevelUpMeter = "LevelUpMeter";
    private const string LevelUpTotal = "Total";
    private const string LevelUpRank = "Header (1)";
    private const string LevelUpBox = "LevelUpBox";

    private static readonly string[] LevelUpPanels =
    {
        "Image",
        "Image (2)",
    };

    private static readonly string[] PenaltyParts =
    {
        "Image",
        "Header",
        "DividingLine",
        "PointTotalsContainer",
        "Image (1)",
    };

    internal static HudRoundEndStock Endgame(Transform cardRoot)
    {
        var hud = HUDManager.Instance;
        // Without a HUD or a card root there is nothing to describe, so the result is null.
        if (hud == null || cardRoot == null)
            return null;

        var paths = new List<string>();
        // A level-up root that is missing or not under the card falls back to the relative name
        // LevelUp.
        var levelRoot = PathUnder(RoundEndRoots.LevelUp(hud), cardRoot)
            ?? LevelUpName;
        foreach (var name in LevelUpPanels)
            AddOnce(paths, $"{levelRoot}/{name}");

        // Each HUD reference is used only when it sits under the card root. Otherwise a default
        // child of the level-up root is named, and AddOnce drops it if it repeats an earlier path.
        AddOnce(
            paths,
            PathUnder(hud.playerLevelMeter, cardRoot)
                ?? $"{levelRoot}/{LevelUpMeter}");
        AddOnce(
            paths,
            PathUnder(hud.playerLevelXPCounter, cardRoot)
                ?? $"{levelRoot}/{LevelUpTotal}");
        AddOnce(
            paths,
            PathUnder(hud.playerLevelText, cardRoot)
                ?? $"{levelRoot}/{LevelUpRank}");

        var penaltyRoot =
            PathUnder(RoundEndRoots.Penalty(hud), cardRoot)
            ?? PenaltyName;
        foreach (var name in PenaltyParts)
            AddOnce(paths, $"{penaltyRoot}/{name}");

        return new HudRoundEndStock(
            paths,
            new[] { "BGBoxes", "Lines" },
            new[]
            {
                $"{levelRoot}/{LevelUpBox}",
            },
            new[] { ReportPage });
    }

    internal static HudRoundEndStock GameOver(Transform cardRoot)
    {
        // The card root is not consulted; every call returns the same instance, built once when
        // the type initializes.
        return FiredStock;
    }

    private static readonly HudRoundEndStock FiredStock = new(
        new[]
        {
            "MaskImage",
            "Stats",
        },
        null,
        null);

    private static void AddOnce(List<string> paths, string path)
    {
        // Keeps first-seen order while skipping exact duplicates.
        if (!paths.Contains(path))
            paths.Add(path);
    }

    private static string PathUnder(Component node, Transform root)
    {
        return node != null ? PathUnder(node.transform, root) : null;
    }

    // The slash-separated path from root down to node, or null when node is
    // not a strict descendant of root.
    internal static string PathUnder(Transform node, Transform root)
    {
        // A node equal to root yields null, not an empty path.
        if (node == null || root == null || node == root)
            return null;

        var names = new List<string>();
        // Names are collected walking up from node and reversed on reaching root, so C under B
        // under root gives "B/C". Walking past the top without meeting root returns null.
        for (var current = node; current != null; current = current.parent)
        {
            if (current == root)
            {
                names.Reverse();
                return string.Join("/", names);
            }

            names.Add(current.name);
        }

        return null;
    }
}
