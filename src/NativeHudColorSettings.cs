/*
 * Puts a HUD settings page into each of the game's settings menus and keeps it in step with a
 * NativeSettingsRegistry. Inject finds the box that SelectHudEntryBox picks, grows it, moves the
 * controls below it down, and clones a button from inside it as the entry; the page itself is
 * built only on its first open. Rows stage values in the registry, and Changed shows the game's
 * notice once through MarkChanged and then redraws the page. Save, Discard and Reset run after the
 * game's own actions, and Shutdown restores every moved rect and destroys everything Inject added.
 * Initialize must run first, because every entry point returns early while the registry is null.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZENRIRIXCompany.Experience.UITheme;

namespace SYVADEX;

/// <summary>
/// The plug-in's HUD page inside the game's settings menus. Each menu gets one "HUD" entry in its
/// DISPLAY box, which opens a page of bordered columns built from the NativeSettingsRegistry:
/// rows stage their values in the registry, mark the game's "changes not applied" notice, and
/// commit with the game's Confirm (Save), drop with its Discard or this page's Back, and stage
/// defaults with Reset.
/// </summary>
internal static class NativeHudColorSettings
{
    private const string EntryLabel = "HUD";
    /// <summary>
    /// Sizes in the page's local units: Inset pads the title and the footer from the page edges,
    /// and the gaps and help height are passed to ContentArea.
    /// </summary>
    private const float Inset = 8f;
    private const float TitleGap = 6f;
    private const float HelpGap = 4f;
    private const float HelpHeight = 14f;
    private const float ButtonGap = 6f;

    /// <summary>
    /// One panel per injected menu. An entry can compare equal to null once Unity has destroyed its
    /// object, so Inject prunes such entries and the loops skip them.
    /// </summary>
    private static readonly List<NativeHudSettingsPanel> Panels = new List<NativeHudSettingsPanel>();
    private static NativeSettingsRegistry _registry;
    /// <summary>
    /// Records whether the Harmony patch went in, and also keeps InstallMarkHook from patching
    /// twice.
    /// </summary>
    private static bool _markHooked;
    /// <summary>
    /// True once this page has shown the game's notice since the last open, save, discard or Back,
    /// so MarkChanged calls the game at most once in that span.
    /// </summary>
    private static bool _ownMarked;

    /// <summary>Who else has marked the game's settings dirty while our page is tracked.</summary>
    internal static NativeSettingsDirtyLedger Ledger { get; } = new NativeSettingsDirtyLedger();

    internal static void Initialize(NativeSettingsRegistry registry)
    {
        _registry = registry;
        // A replaced row rebuilds every built page; Shutdown unsubscribes again.
        if (registry != null) registry.Replaced += OnRowReplaced;
        // The availability probes read the loaded plug-ins, the weapon registry and the visor stack.
        NativeSettingsAvailability.PluginLoaded = guid => guid != null && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(guid);
        NativeSettingsAvailability.WeaponProviderRegistered = () => CombatReticleProvider.IsRegistered;
        NativeSettingsAvailability.VisorStackCannotRun = () => VisorPostFxHost.StagesCannotRun;
    }

    /// <summary>The notice hook is optional: without it the ledger never sees others' marks, so Back never clears the notice.</summary>
    internal static void InstallMarkHook(Harmony harmony)
    {
        // A failed patch leaves _markHooked false, so a later call tries again.
        if (_markHooked || harmony == null) return;
        try
        {
            harmony.PatchAll(typeof(NativeHudColorMarkPatch));
            _markHooked = true;
        }
        catch (Exception ex)
        {
            UiPlugin.Log?.LogWarning($"[SYVADEX] HUD settings: the changes-not-applied hook was not applied ({ex.Message}); Back keeps the game's notice.");
        }
    }

    internal static void Shutdown()
    {
        if (_registry != null) _registry.Replaced -= OnRowReplaced;
        foreach (NativeHudSettingsPanel panel in Panels)
        {
            if (panel == null) continue;
            // Puts the frame and every shifted control back where the game had them, before the
            // added objects are destroyed.
            foreach (NativeSettingsRectPose pose in panel.Placed) pose.Restore();
            if (panel.EntryButton != null) UnityEngine.Object.Destroy(panel.EntryButton.gameObject);
            // PageCloser is a component on the game's own root, so only the component is
            // destroyed.
            if (panel.PageCloser != null) UnityEngine.Object.Destroy(panel.PageCloser);
            // The panel lives on the page object, so this also removes the page and every row,
            // column and footer built under it.
            UnityEngine.Object.Destroy(panel.gameObject);
        }
        Panels.Clear();
        NativeSettingsAvailability.Clear();
        _registry = null;
        _ownMarked = false;
    }

    /// <summary>Adds the HUD entry to a settings menu's DISPLAY box, once per menu.</summary>
    internal static void Inject(MonoBehaviour manager)
    {
        // Does nothing before Initialize or after Shutdown.
        if (_registry == null || manager == null) return;
        // Drops panels whose objects were destroyed, so the duplicate check below sees only live
        // ones.
        Panels.RemoveAll(p => p == null);
        // A menu that already holds a panel's root gets nothing new, so repeated calls for one
        // menu add a single entry.
        foreach (NativeHudSettingsPanel existing in Panels)
            if (existing.Root != null && existing.Root.IsChildOf(manager.transform)) return;
        // Failures are logged and not rethrown, so one odd menu does not break the caller.
        try
        {
            if (!TryInject(manager))
                UiPlugin.Log?.LogDebug($"[SYVADEX] HUD settings: no DISPLAY box in {manager.name}; the HUD page is not offered there.");
        }
        catch (Exception ex)
        {
            UiPlugin.Log?.LogWarning($"[SYVADEX] HUD settings could not be added to {manager.name}: {ex.Message}");
        }
    }

    /// <summary>The page opened: values are read afresh and the ledger starts tracking.</summary>
    internal static void OnSettingsOpened(NativeHudSettingsPanel panel)
    {
        if (_registry == null || panel == null) return;
        // Values are re-read before anything is drawn, so the page never shows stale staged
        // values.
        _registry.Open();
        _ownMarked = false;
        // Without the hook, an outside mark cannot be ruled out.
        Ledger.Track(!_markHooked || Ledger.OthersDirty);
        // Rebuilding on every open lays the columns out again even if the set of shown rows is the
        // same.
        Refresh(panel, true);
    }

    /// <summary>After the game's Confirm: commit the staged rows.</summary>
    internal static void Save()
    {
        if (_registry == null) return;
        _registry.Save();
        // The notice now belongs to the game's saved state, so the next change of ours must mark
        // it again.
        _ownMarked = false;
        // RefreshAll redraws only open pages; closed ones are redrawn when they next open.
        RefreshAll();
    }

    /// <summary>After the game's Discard: drop the staged rows and revert previews.</summary>
    internal static void Discard()
    {
        if (_registry == null) return;
        _registry.Discard();
        _ownMarked = false;
        RefreshAll();
    }

    /// <summary>After the game's reset to defaults: stage every default, committed by the next Confirm.</summary>
    internal static void Reset()
    {
        if (_registry == null) return;
        // Unlike Save and Discard, this leaves _ownMarked as it is, since the defaults are only
        // staged.
        _registry.Reset();
        RefreshAll();
    }

    /// <summary>
    /// Touches the menu only after every lookup has succeeded and the plan fits; any earlier false
    /// return leaves the menu unchanged.
    /// </summary>
    private static bool TryInject(MonoBehaviour manager)
    {
        Transform space = manager.transform;
        var titles = new List<(string Text, LayoutBox Box)>();
        var titleTexts = new List<TMP_Text>();
        // Inactive texts are included. titles and titleTexts stay index-aligned, so an index found
        // among the titles maps back to its TMP_Text.
        foreach (TMP_Text text in manager.GetComponentsInChildren<TMP_Text>(true))
        {
            titles.Add((text.text, BoxOf(text.rectTransform, space)));
            titleTexts.Add(text);
        }
        // frames is index-aligned with images, so the index SelectHudEntryBox returns picks out
        // the frame's Image; a negative index means no box qualified.
        Image[] images = manager.GetComponentsInChildren<Image>(true);
        var frames = new List<LayoutBox>(images.Length);
        foreach (Image image in images) frames.Add(BoxOf(image.rectTransform, space));
        int boxIndex = NativeSettingsLayout.SelectHudEntryBox(titles, frames);
        if (boxIndex < 0) return false;
        Image frameImage = images[boxIndex];
        // Walks up from the frame's parent through t.parent. The result must be a RectTransform,
        // because all later geometry is measured in its space.
        Transform root = NativeSettingsLayout.ResolveSettingsRoot(space, frameImage.transform.parent, null, null, t => t.parent);
        if (root == null || !(root is RectTransform rootRect)) return false;

        // Geometry in the settings root's space: the box and every graphic laid out beside it.
        LayoutBox frame = BoxOf(frameImage.rectTransform, root);
        var children = new List<RectTransform>();
        var graphics = new List<LayoutBox>();
        // Only active direct children can block or be shifted. children and graphics stay
        // index-aligned, so the blocker and shifted indices from the planner name a child.
        foreach (Transform child in root)
            if (child is RectTransform rect && child.gameObject.activeSelf)
            {
                children.Add(rect);
                LayoutBox box = BoxOf(rect, root);
                // A stock slider draws its handle and fill past its own rect.
                Slider slider = rect.GetComponent<Slider>();
                if (slider != null && slider.handleRect != null && slider.fillRect != null)
                    box = NativeSettingsLayout.SliderVisual(box, slider.handleRect.sizeDelta.y, slider.fillRect.sizeDelta.y);
                graphics.Add(box);
            }
        Button template = null;
        // The first button whose box lies inside the frame becomes the template for the entry and
        // for the page's footer buttons.
        foreach (Button button in root.GetComponentsInChildren<Button>(true))
            if (frame.Contains(BoxOf((RectTransform)button.transform, root))) { template = button; break; }
        if (template == null) return false;
        // The entry is never wider than EntryWidth, even when the template button is.
        float templateWidth = Math.Min(NativeSettingsLayout.EntryWidth, BoxOf((RectTransform)template.transform, root).Width);
        // The planner fills this with the indices, into children, of the graphics that must move
        // down with the box.
        var shifted = new List<int>();
        if (!NativeSettingsLayout.TryPlanHudEntry(frame, graphics, templateWidth, NativeSettingsLayout.EntryHeight,
                shifted, out NativeSettingsEntryPlan plan, out int blocker))
        {
            // A negative blocker means the box's own size left no room for the entry.
            UiPlugin.Log?.LogInfo($"[SYVADEX] HUD settings: the entry does not fit the DISPLAY box (blocked by {(blocker >= 0 ? children[blocker].name : "its size")}).");
            return false;
        }

        var page = new GameObject("ZENRIRIX_HudSettingsPage", typeof(RectTransform));
        // Kept inactive until the entry opens it.
        page.SetActive(false);
        page.transform.SetParent(root, false);
        var panel = page.AddComponent<NativeHudSettingsPanel>();
        panel.Root = rootRect;
        panel.Page = page;
        panel.EntryTemplate = template;
        panel.BoxFrame = frameImage;
        panel.FrameTemplate = frameImage;
        panel.DropdownTemplate = root.GetComponentInChildren<TMP_Dropdown>(true);
        // A menu with no dropdown plans dropdown rows at 200 units wide; those rows later get no
        // control.
        panel.DropdownWidth = panel.DropdownTemplate != null ? ((RectTransform)panel.DropdownTemplate.transform).rect.width : 200f;
        // The header template is the text whose trimmed content matches HudEntryBoxTitle, ignoring
        // case; the index found among titles is used into titleTexts.
        panel.HeaderTemplate = titleTexts[titles.FindIndex(t => t.Text != null && t.Text.Trim().Equals(NativeSettingsLayout.HudEntryBoxTitle, StringComparison.OrdinalIgnoreCase))];
        // The label template is the first text that is neither the header nor inside a button. The
        // header stands in when no such text exists.
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            if (text != panel.HeaderTemplate && text.GetComponentInParent<Button>() == null) { panel.LabelTemplate = text; break; }
        if (panel.LabelTemplate == null) panel.LabelTemplate = panel.HeaderTemplate;

        // The box grows down and the cluster below it moves with it; every pose is kept for Shutdown.
        RectTransform frameRect = frameImage.rectTransform;
        // Each pose is recorded before its rect changes, so Restore brings back the game's values.
        panel.Placed.Add(new NativeSettingsRectPose(frameRect));
        frameRect.sizeDelta += new Vector2(0f, plan.Growth);
        // Growth is split by the pivot so the top edge stays put. With pivot.y 0.5 and a growth of
        // 40, the height grows by 40 and the pivot point drops by 20.
        frameRect.anchoredPosition -= new Vector2(0f, plan.Growth * (1f - frameRect.pivot.y));
        foreach (int index in shifted)
        {
            panel.Placed.Add(new NativeSettingsRectPose(children[index]));
            // Shifted children move down by the same growth, which keeps their distance from the
            // box's new bottom.
            children[index].anchoredPosition -= new Vector2(0f, plan.Growth);
        }

        Button entry = UnityEngine.Object.Instantiate(template.gameObject, root, false).GetComponent<Button>();
        entry.name = "ZENRIRIX_HudSettingsEntry";
        SetLabel(entry, EntryLabel);
        Place((RectTransform)entry.transform, rootRect, plan.Entry);
        // EntrySiblingIndex sets the draw order from the entry's, the template's and the frame's
        // indices; Max keeps the result at zero or above.
        entry.transform.SetSiblingIndex(Math.Max(0, NativeSettingsLayout.EntrySiblingIndex(entry.transform.GetSiblingIndex(),
            template.transform.GetSiblingIndex(), frameRect.GetSiblingIndex(), -1, -1)));
        // A fresh event drops the persistent listeners the clone carried over from the template,
        // so the entry only opens the page.
        entry.onClick = new Button.ButtonClickedEvent();
        entry.onClick.AddListener(() => OpenPage(panel));
        panel.EntryButton = entry;
        // The closer is added to the game's root and given this page; Shutdown destroys it.
        panel.PageCloser = root.gameObject.AddComponent<NativeHudSettingsPageCloser>();
        panel.PageCloser.Page = page;
        Panels.Add(panel);
        return true;
    }

    private static void OpenPage(NativeHudSettingsPanel panel)
    {
        if (panel == null) return;
        // The page is built on its first open, and later opens reuse it.
        if (!panel.Ready) BuildPage(panel);
        // As the last sibling, the page draws over the menu's other children.
        panel.Page.transform.SetAsLastSibling();
        panel.Page.SetActive(true);
    }

    /// <summary>The page's fixed parts: backdrop, title, footer buttons, help line and scroll viewport.</summary>
    private static void BuildPage(NativeHudSettingsPanel panel)
    {
        var page = (RectTransform)panel.Page.transform;
        ZENRIRIX.Compatibility.VanillaHudCanvasHost.Stretch(page);
        // The page's box in its own space; all fixed parts are placed against it.
        LayoutBox pageBox = BoxOf(page, page);

        panel.Backdrop = NewRect("Backdrop", page);
        ZENRIRIX.Compatibility.VanillaHudCanvasHost.Stretch(panel.Backdrop);
        // A near-opaque backdrop hides the menu beneath the page.
        panel.Backdrop.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.94f);

        TMP_Text title = UnityEngine.Object.Instantiate(panel.HeaderTemplate, page, false);
        title.text = EntryLabel;
        LayoutBox titleBox = LayoutBox.FromTopLeft(pageBox.XMin + Inset, pageBox.YMax - Inset, pageBox.Width - 2f * Inset, 20f);
        Place(title.rectTransform, page, titleBox);

        // Footer buttons are half the entry width. Back sits at the left inset, and
        // FooterButtonPositions places Confirm and Reset after it.
        float width = NativeSettingsLayout.EntryWidth * 0.5f;
        NativeSettingsLayout.FooterButtonPositions(pageBox.XMin + Inset, width, width, ButtonGap, out float confirmX, out float resetX);
        LayoutBox back = Footer(panel, page, "Back", pageBox.XMin + Inset, width, () => Back(panel));
        LayoutBox confirm = Footer(panel, page, "Confirm", confirmX, width, Confirm);
        LayoutBox reset = Footer(panel, page, "Reset", resetX, width, () => ResetPage(panel));

        // Rows get the space left between the title and the footer; the help line's box comes back
        // through help.
        LayoutBox content = NativeSettingsLayout.ContentArea(pageBox, titleBox, back, confirm, reset,
            Inset, TitleGap, HelpGap, HelpHeight, out LayoutBox help);
        panel.HelpLine = UnityEngine.Object.Instantiate(panel.LabelTemplate, page, false);
        panel.HelpLine.text = string.Empty;
        Place(panel.HelpLine.rectTransform, page, help);
        var helpLine = panel.HelpLine.gameObject.AddComponent<NativeSettingsHelpLine>();
        helpLine.Panel = panel;
        helpLine.Text = panel.HelpLine;

        panel.Viewport = NewRect("Viewport", page);
        Place(panel.Viewport, page, content);
        // RectMask2D clips the rows to the viewport.
        panel.Mask = panel.Viewport.gameObject.AddComponent<RectMask2D>();
        panel.Scroll = panel.Viewport.gameObject.AddComponent<ScrollRect>();
        panel.ViewportSnap = panel.Viewport.gameObject.AddComponent<NativeSettingsViewportSnap>();
        panel.ViewportSnap.Scroll = panel.Scroll;
        // Ready is set last, so Refresh and OnRowReplaced skip a page that is only half built.
        panel.Ready = true;
    }

    private static LayoutBox Footer(NativeHudSettingsPanel panel, RectTransform page, string label, float x, float width, Action click)
    {
        LayoutBox pageBox = BoxOf(page, page);
        // The button's bottom sits Inset above the page's bottom, and its height is 0.8 of
        // EntryHeight.
        LayoutBox box = new LayoutBox(x, pageBox.YMin + Inset, x + width, pageBox.YMin + Inset + NativeSettingsLayout.EntryHeight * 0.8f);
        Button button = UnityEngine.Object.Instantiate(panel.EntryTemplate.gameObject, page, false).GetComponent<Button>();
        button.name = "ZENRIRIX_HudSettings" + label;
        SetLabel(button, label);
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => click());
        Place((RectTransform)button.transform, page, box);
        // The box goes back to BuildPage, which needs it for ContentArea.
        return box;
    }

    private static void Back(NativeHudSettingsPanel panel)
    {
        var settings = IngamePlayerSettings.Instance;
        // NativeSettingsPageBack.Run decides, from the ledger and from whether this page marked
        // the notice, whether the notice is hidden. It runs whenever the registry exists, even
        // when the game's settings are missing.
        if (_registry != null && NativeSettingsPageBack.Run(_registry, Ledger, _ownMarked) && settings != null)
            settings.SetChangesNotAppliedTextVisible(false);
        _ownMarked = false;
        panel.Page.SetActive(false);
    }

    /// <summary>Confirm goes through the game's own save, whose postfix commits our rows too.</summary>
    private static void Confirm()
    {
        var settings = IngamePlayerSettings.Instance;
        // Without the game's settings object, the page commits its own rows directly.
        if (settings != null) settings.SaveChangedSettings();
        else Save();
    }

    private static void ResetPage(NativeHudSettingsPanel panel)
    {
        if (_registry == null) return;
        // Stages the defaults, marks the notice, and rebuilds the columns, since defaults can
        // change which rows are shown.
        _registry.Reset();
        MarkChanged();
        Refresh(panel, true);
    }

    /// <summary>Shows the game's notice for a change of ours; the ledger reads that mark as our own echo.</summary>
    private static void MarkChanged()
    {
        if (_ownMarked) return;
        // The flag is set before the null check, so with no settings object later calls return
        // early too.
        _ownMarked = true;
        var settings = IngamePlayerSettings.Instance;
        if (settings == null) return;
        // Begin and End bracket the game call so the ledger counts this mark as ours; finally ends
        // the bracket even if the game throws.
        Ledger.BeginOwnMark();
        try { settings.SetChangesNotAppliedTextVisible(true); }
        finally { Ledger.EndOwnMark(); }
    }

    /// <summary>
    /// The id is not used: every built page is rebuilt.
    /// </summary>
    private static void OnRowReplaced(string id)
    {
        foreach (NativeHudSettingsPanel panel in Panels)
            if (panel != null && panel.Ready) Refresh(panel, true);
    }

    private static void RefreshAll()
    {
        foreach (NativeHudSettingsPanel panel in Panels)
            if (panel != null && panel.Ready && panel.Page.activeSelf) Refresh(panel, false);
    }

    /// <summary>
    /// Rebuilds the columns when the set of shown rows changed (or when asked), then writes every
    /// row's value, active state and colours.
    /// </summary>
    private static void Refresh(NativeHudSettingsPanel panel, bool rebuild)
    {
        if (_registry == null || !panel.Ready) return;
        var shown = new List<int>();
        // shown holds registry indices of the visible rows, in registry order.
        for (int i = 0; i < _registry.Count; i++)
            if (_registry.IsVisible(_registry.ControlAt(i).Id)) shown.Add(i);
        // Every built row was shown when built, so the same count with all still shown is the same set.
        if (rebuild || panel.Rows.Count != shown.Count || panel.Rows.Exists(r => !_registry.IsVisible(r.Id)))
            Layout(panel, shown);
        // Values are written on every refresh, whether or not the layout was rebuilt.
        foreach (NativeHudSettingsRow row in panel.Rows) Write(row);
        panel.ApplyTheme();
    }

    /// <summary>Plans the shown rows into bordered columns and builds their controls.</summary>
    private static void Layout(NativeHudSettingsPanel panel, List<int> shown)
    {
        // Every row, header and column is a child of Content, so this one destroy removes the
        // whole old layout.
        if (panel.Content != null) UnityEngine.Object.Destroy(panel.Content.gameObject);
        panel.Rows.Clear();
        panel.Columns.Clear();
        // The hovered row belonged to the destroyed layout.
        panel.HoveredRow = null;
        var sections = new List<string>(shown.Count);
        var ids = new List<string>(shown.Count);
        foreach (int i in shown)
        {
            sections.Add(_registry.SectionAt(i));
            ids.Add(_registry.ControlAt(i).Id);
        }
        // Each group lists positions in shown (and in sections and ids) for one section.
        List<List<int>> groups = NativeSettingsLayout.GroupBySection(sections, ids);
        // Label width is estimated at half the scaled font size per character. A 20-point label at
        // a TextScale of 0.8 gives 8 units per character, so a 12-character label is planned at 96
        // units.
        float fontWidth = panel.LabelTemplate.fontSize * 0.5f * NativeSettingsPageMetrics.TextScale;
        var inputs = new List<IReadOnlyList<NativeSettingsRowInput>>(groups.Count);
        foreach (List<int> group in groups)
        {
            var rows = new List<NativeSettingsRowInput>(group.Count);
            foreach (int g in group)
            {
                HudSettingsControl control = _registry.ControlAt(shown[g]);
                rows.Add(new NativeSettingsRowInput(control.Kind, (control.Label ?? string.Empty).Length * fontWidth,
                    _registry.Depth(control.Id)));
            }
            inputs.Add(rows);
        }
        LayoutBox viewport = BoxOf(panel.Viewport, panel.Viewport);
        var metrics = new NativeSettingsPageMetrics(viewport.Width, viewport.Height, panel.DropdownWidth);
        NativeSettingsPagePlan plan = NativeSettingsLayout.PlanPage(inputs, metrics);

        panel.Content = NewRect("Content", panel.Viewport);
        // A top-left anchor and pivot make the plan's top-left origin the content's own, which
        // PlaceTop relies on.
        panel.Content.anchorMin = panel.Content.anchorMax = panel.Content.pivot = new Vector2(0f, 1f);
        panel.Content.sizeDelta = new Vector2(plan.ContentWidth, plan.ContentHeight);
        panel.Content.anchoredPosition = Vector2.zero;
        panel.Scroll.content = panel.Content;
        // Only a page taller than the viewport scrolls, stop by stop.
        panel.Scroll.enabled = plan.Scrolls;
        panel.ViewportSnap.Stops = plan.ScrollStops;

        foreach (NativeSettingsColumnPlan column in plan.Columns)
            panel.Columns.Add(BuildColumn(panel, sections[groups[column.Section][0]], column));
        foreach (NativeSettingsRowPlan rowPlan in plan.Rows)
            panel.Rows.Add(BuildRow(panel, _registry.ControlAt(shown[groups[rowPlan.Section][rowPlan.Row]]), rowPlan));
    }

    private static NativeHudSettingsColumn BuildColumn(NativeHudSettingsPanel panel, string section, NativeSettingsColumnPlan plan)
    {
        RectTransform frame = NewRect("Column", panel.Content);
        PlaceTop(frame, plan.Frame);
        // Four 1-unit lines centred on the frame's edges: sides 0 and 1 stretch across the bottom
        // and top, and sides 2 and 3 stretch along the left and right.
        var lines = new Image[4];
        for (int side = 0; side < 4; side++)
        {
            RectTransform line = NewRect("Border", frame);
            bool vertical = side >= 2;
            line.anchorMin = new Vector2(side == 3 ? 1f : 0f, side == 1 ? 1f : 0f);
            line.anchorMax = new Vector2(side == 2 ? 0f : 1f, side == 0 ? 0f : 1f);
            line.pivot = new Vector2(0.5f, 0.5f);
            line.sizeDelta = vertical ? new Vector2(1f, 0f) : new Vector2(0f, 1f);
            line.anchoredPosition = Vector2.zero;
            lines[side] = line.gameObject.AddComponent<Image>();
            // Borders take no pointer input, so they never block the rows under them.
            lines[side].raycastTarget = false;
        }
        // The header is parented to Content, not to the frame, and is placed from its own plan
        // box.
        TMP_Text header = UnityEngine.Object.Instantiate(panel.HeaderTemplate, panel.Content, false);
        header.text = NativeSettingsLayout.ColumnHeader(section, plan.IsContinuation);
        header.fontSize *= NativeSettingsPageMetrics.TextScale;
        PlaceTop(header.rectTransform, plan.Header);
        return new NativeHudSettingsColumn { Frame = frame, BorderLines = lines, Header = header };
    }

    private static NativeHudSettingsRow BuildRow(NativeHudSettingsPanel panel, HudSettingsControl control, NativeSettingsRowPlan plan)
    {
        var row = new NativeHudSettingsRow { Id = control.Id, Descriptor = control };
        row.Label = UnityEngine.Object.Instantiate(panel.LabelTemplate, panel.Content, false);
        row.Label.text = control.Label;
        row.Label.fontSize *= NativeSettingsPageMetrics.TextScale;
        // Wrapping is on only when the plan gave the label more than one line.
        row.Label.enableWordWrapping = plan.LabelLines > 1;
        PlaceTop(row.Label.rectTransform, plan.Label);
        // The listeners capture this local id, not the row.
        string id = control.Id;
        switch (control.Kind)
        {
            case HudSettingsControlKind.Toggle:
            {
                RectTransform box = NewRect("Toggle", panel.Content);
                PlaceTop(box, plan.Control);
                row.Background = box.gameObject.AddComponent<Image>();
                RectTransform mark = NewRect("Check", box);
                // The check mark is inset by a fifth of the box on every side.
                mark.anchorMin = new Vector2(0.2f, 0.2f);
                mark.anchorMax = new Vector2(0.8f, 0.8f);
                mark.sizeDelta = Vector2.zero;
                row.Fill = mark.gameObject.AddComponent<Image>();
                row.Toggle = box.gameObject.AddComponent<Toggle>();
                row.Toggle.targetGraphic = row.Background;
                row.Toggle.graphic = row.Fill;
                // Each listener stages through the registry and passes on whether a value was
                // actually staged.
                row.Toggle.onValueChanged.AddListener(value => Changed(panel, _registry.SetToggle(id, value)));
                row.Control = row.Toggle;
                break;
            }
            case HudSettingsControlKind.Slider:
            {
                // A Slider control is read as a HudSettingsSlider for its range.
                var slider = (HudSettingsSlider)control;
                RectTransform track = NewRect("Slider", panel.Content);
                PlaceTop(track, plan.Control);
                // Track and fill stretch over the control box, made shorter by a delta computed
                // from the control height and the track height.
                row.Background = Stretched("Track", track, NativeSettingsLayout.StretchedSizeDeltaY(NativeSettingsLayout.SliderTrackHeight, plan.Control.Height));
                row.Fill = Stretched("Fill", track, NativeSettingsLayout.StretchedSizeDeltaY(NativeSettingsLayout.SliderTrackHeight, plan.Control.Height));
                row.Handle = Stretched("Handle", track, NativeSettingsLayout.StretchedSizeDeltaY(NativeSettingsLayout.SliderHandleHeight, plan.Control.Height));
                // The slider sets the handle's horizontal anchors from its value; the fixed width
                // keeps the handle narrow.
                row.Handle.rectTransform.sizeDelta = new Vector2(NativeSettingsLayout.SliderHandleWidth, row.Handle.rectTransform.sizeDelta.y);
                row.Handle.rectTransform.anchorMax = new Vector2(0f, 1f);
                row.Slider = track.gameObject.AddComponent<Slider>();
                row.Slider.fillRect = row.Fill.rectTransform;
                row.Slider.handleRect = row.Handle.rectTransform;
                row.Slider.targetGraphic = row.Handle;
                row.Slider.minValue = slider.Min;
                row.Slider.maxValue = slider.Max;
                row.Slider.onValueChanged.AddListener(value => Changed(panel, _registry.SetSlider(id, value)));
                row.Control = row.Slider;
                row.ValueLabel = UnityEngine.Object.Instantiate(panel.LabelTemplate, panel.Content, false);
                row.ValueLabel.fontSize *= NativeSettingsPageMetrics.TextScale;
                row.ValueLabel.alignment = TextAlignmentOptions.Right;
                PlaceTop(row.ValueLabel.rectTransform, plan.Value);
                break;
            }
            default:
            {
                // Without a dropdown template the row shows only its label, and Control stays
                // null.
                if (panel.DropdownTemplate == null) break;
                TMP_Dropdown dropdown = UnityEngine.Object.Instantiate(panel.DropdownTemplate, panel.Content, false);
                dropdown.name = "Dropdown";
                // A fresh event drops the template's persistent listeners before this row's own is
                // added.
                dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
                dropdown.ClearOptions();
                // The options are copied into a new list before they are added.
                dropdown.AddOptions(new List<string>(((HudSettingsDropdown)control).Options));
                dropdown.onValueChanged.AddListener(value => Changed(panel, _registry.SetDropdown(id, value)));
                PlaceTop((RectTransform)dropdown.transform, plan.Control);
                row.Dropdown = dropdown;
                row.Control = dropdown;
                break;
            }
        }
        // Hovering the label or the control hands the row to NativeSettingsRowHover.
        NativeSettingsRowHover.Attach(row.Label.gameObject, panel, row);
        if (row.Control != null) NativeSettingsRowHover.Attach(row.Control.gameObject, panel, row);
        // The first row that has a control sets FirstControl; a row without one leaves it for the
        // next row.
        if (panel.FirstControl == null) panel.FirstControl = row.Control;
        return row;
    }

    /// <summary>A row took a value: the notice shows and rows under a switched master follow.</summary>
    private static void Changed(NativeHudSettingsPanel panel, bool staged)
    {
        // Nothing staged: the redraw snaps the control back to the registry's value and leaves the
        // notice alone.
        if (!staged) { Refresh(panel, false); return; }
        MarkChanged();
        // No forced rebuild; Refresh rebuilds by itself when the change altered which rows are
        // shown.
        Refresh(panel, false);
    }

    /// <summary>Writes the staged value without raising the control's change event.</summary>
    private static void Write(NativeHudSettingsRow row)
    {
        row.Shown = _registry.IsVisible(row.Id);
        row.Active = _registry.IsActive(row.Id);
        // Rows the registry reports inactive are drawn but cannot be used.
        if (row.Control != null) row.Control.interactable = row.Active;
        if (row.Toggle != null) row.Toggle.SetIsOnWithoutNotify(_registry.GetToggle(row.Id));
        if (row.Dropdown != null) row.Dropdown.SetValueWithoutNotify(_registry.GetDropdown(row.Id));
        if (row.Slider != null)
        {
            float value = _registry.GetSlider(row.Id);
            row.Slider.SetValueWithoutNotify(value);
            // Invariant culture with at most two decimals: 0.5 shows as 0.5, 3 as 3, and 0.333 as
            // 0.33.
            if (row.ValueLabel != null) row.ValueLabel.text = value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static void SetLabel(Button button, string text)
    {
        // The first text in the button, inactive ones included, takes the label; a button with no
        // text keeps none.
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null) label.text = text;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // worldPositionStays false keeps the new rect's local values instead of matching its old
        // world pose.
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>A child stretched over its parent, drawn shorter by a size delta.</summary>
    private static Image Stretched(string name, RectTransform parent, float sizeDeltaY)
    {
        RectTransform rect = NewRect(name, parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // With anchors at the corners, sizeDelta is added to the parent's size, so a y of -10 on a
        // 30-unit track draws a 20-unit bar.
        rect.sizeDelta = new Vector2(0f, sizeDeltaY);
        rect.anchoredPosition = Vector2.zero;
        Image image = rect.gameObject.AddComponent<Image>();
        image.raycastTarget = true;
        return image;
    }

    /// <summary>A rect's box in another transform's local space.</summary>
    private static LayoutBox BoxOf(RectTransform rect, Transform space)
    {
        var corners = new Vector3[4];
        // Corners 0 and 2 are the bottom-left and top-right; Min and Max keep the box ordered even
        // when the target space is flipped.
        rect.GetWorldCorners(corners);
        Vector3 min = space.InverseTransformPoint(corners[0]);
        Vector3 max = space.InverseTransformPoint(corners[2]);
        return new LayoutBox(Math.Min(min.x, max.x), Math.Min(min.y, max.y), Math.Max(min.x, max.x), Math.Max(min.y, max.y));
    }

    /// <summary>Places a rect on a box given in its parent's local space.</summary>
    private static void Place(RectTransform rect, RectTransform parent, LayoutBox box)
    {
        // The box is in the parent's local space, whose origin is the parent's pivot. Anchoring at
        // that pivot with a top-left pivot makes the anchored position the box's top-left.
        rect.anchorMin = rect.anchorMax = parent.pivot;
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(box.Width, box.Height);
        rect.anchoredPosition = new Vector2(box.XMin, box.YMax);
    }

    /// <summary>Places a rect on a box of the content plan, whose origin is the content's top-left.</summary>
    private static void PlaceTop(RectTransform rect, LayoutBox box)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(box.Width, box.Height);
        rect.anchoredPosition = new Vector2(box.XMin, box.YMax);
    }
}
