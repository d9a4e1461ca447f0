/*
 * Shows a popup codex of every microbe in MicrobiologyDatabase, with header totals, per-class
 * tallies, hazard, planet and hide-undiscovered filters, sort buttons and a scrolling list of
 * entries. One instance is created at the main menu and kept across scenes; OpenCodex, CloseCodex
 * and ToggleCodex are its public entry points. Every button only changes a state field and calls
 * RefreshDialog, which saves the list's scroll position, dismisses the popup and rebuilds it
 * entirely through BuildCodexDialog. A coroutine then restores the saved scroll one frame after
 * each build. Filter and sort state lives on the component, so it survives closing and reopening.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MicrobiologyExpansion
{
    /// <summary>
    /// KSPAddon with the once flag set creates this component a single time when the main menu
    /// loads, and DontDestroyOnLoad in Awake keeps it alive through later scene loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class MicrobiologyCodexUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; null means no live codex component.
        /// </summary>
        public static MicrobiologyCodexUI Instance { get; private set; }
        /// <summary>
        /// The live popup, or null while closed; SaveScrollPosition and RestoreScrollNextFrame find
        /// the scroll list through it.
        /// </summary>
        private PopupDialog codexDialog;
        /// <summary>
        /// Tracks the user-facing open state; RefreshDialog rebuilds the popup without touching it,
        /// so it stays true across rebuilds.
        /// </summary>
        private bool isOpen = false;
        
        // State
        private enum SortMode { None, Planet, Biome, Category, Discovery, Rarity, Hazard }
        /// <summary>
        /// None keeps only the discovered-first base ordering from GetFilteredSortedMicrobes.
        /// </summary>
        private SortMode currentSort = SortMode.None;
        private HazardFilter currentHazardFilter = HazardFilter.All;
        /// <summary>
        /// "All" is a sentinel compared with exact string equality; any other value is a home
        /// planet name taken from GetKnownPlanets.
        /// </summary>
        private string currentPlanetFilter = "All";
        /// <summary>
        /// When true, undiscovered species are removed from the list instead of being shown as
        /// "???" rows.
        /// </summary>
        private bool hideUndiscovered = false;
        
        // Fallback icon path — a neutral silhouette used when an icon can't be loaded.
        private const string UNKNOWN_ICON_PATH = "MicrobiologyExpansion/Icons/unknown_microbe";
        // Filled stand-ins for icons that failed to load, one per shade, made once and reused.
        private readonly Dictionary<bool, Texture2D> fallbackIcons = new Dictionary<bool, Texture2D>();

        // Scroll position persistence: the scroll rect's vertical normalized position
        // is saved when leaving and restored on the next build.
        private float savedScrollPosition = 1f; // 1 = top

        public bool IsOpen => isOpen;

        /// <summary>
        /// Enforces one instance: a second copy destroys itself before subscribing to any event.
        /// </summary>
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Paired with the Remove in OnDestroy so a destroyed instance is not called back on
            // later scene loads.
            GameEvents.onGameSceneLoadRequested.Add(OnSceneChangeRequested);
        }

        /// <summary>
        /// Also runs for a duplicate destroyed in Awake; the Instance check keeps that duplicate
        /// from clearing the real singleton.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneChangeRequested);
            SaveScrollPosition();
            if (codexDialog != null)
            {
                codexDialog.Dismiss();
                codexDialog = null;
            }
            isOpen = false;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Closes the codex whenever a scene load is requested, so a popup from the old scene is
        /// never left open.
        /// </summary>
        private void OnSceneChangeRequested(GameScenes scene)
        {
            if (isOpen) CloseCodex();
        }

        /// <summary>
        /// OpenCodex refuses to build the dialog in any other scene, such as the main menu.
        /// </summary>
        private bool IsValidScene()
        {
            // Only allow in SPACECENTER, TRACKSTATION, FLIGHT, EDITOR
            return HighLogic.LoadedScene == GameScenes.SPACECENTER ||
                   HighLogic.LoadedScene == GameScenes.TRACKSTATION ||
                   HighLogic.LoadedScene == GameScenes.FLIGHT ||
                   HighLogic.LoadedScene == GameScenes.EDITOR;
        }

        /// <summary>
        /// Returns silently when already open, when the database is missing or when the scene is
        /// not allowed; isOpen is set only after a build.
        /// </summary>
        public void OpenCodex()
        {
            if (isOpen) return;
            // BuildCodexDialog and its helpers dereference MicrobiologyDatabase.Instance
            // throughout, so a build must not start without it.
            if (MicrobiologyDatabase.Instance == null) return;
            if (!IsValidScene()) return;

            BuildCodexDialog();
            isOpen = true;
        }

        public void CloseCodex()
        {
            // Saved first because once the dialog is dismissed, its scroll rect
            // is gone.
            SaveScrollPosition(); // persist before the dialog is torn down
            if (codexDialog != null)
            {
                codexDialog.Dismiss();
                codexDialog = null;
            }
            isOpen = false;
        }

        public void ToggleCodex()
        {
            if (isOpen) CloseCodex();
            else OpenCodex();
        }

        /// <summary>
        /// Builds the whole dialog from current state, top to bottom: header, class breakdown,
        /// hazard row, planet row, sort row, entry list and Close button. It then spawns the popup
        /// into codexDialog and schedules the scroll restore. Called by OpenCodex and
        /// RefreshDialog.
        /// </summary>
        private void BuildCodexDialog()
        {
            List<DialogGUIBase> dialogItems = new List<DialogGUIBase>();

            // Header Stats
            int discovered = MicrobiologyDatabase.Instance.DiscoveredMicrobes.Count;
            // Shown with F0 formatting, so 1234.6 science displays as "1235".
            float science = MicrobiologyDatabase.Instance.TotalMicrobeScienceEarned;

            // Planet buttons are built only from discovered microbes. A filter naming a planet
            // with no discovered microbe, for example after the discovered list changes, would
            // have no button to highlight, so it falls back to "All".
            if (currentPlanetFilter != "All")
            {
                bool planetExists = MicrobiologyDatabase.Instance.DiscoveredMicrobes.Exists(m =>
                    m.homePlanet.Equals(currentPlanetFilter, StringComparison.OrdinalIgnoreCase));
                if (!planetExists) currentPlanetFilter = "All";
            }

            int discoveredLife  = MicrobiologyDatabase.Instance.DiscoveredLifeCount;
            int totalLife       = MicrobiologyDatabase.Instance.TotalLifeCount;
            int discoveredDebris = MicrobiologyDatabase.Instance.DiscoveredDebrisCount;
            int totalDebris      = MicrobiologyDatabase.Instance.TotalDebrisCount;

            // The debris segment appears only when debris exists and at least one piece is found;
            // with 0 of 5 found it is left out entirely.
            string debrisStat = (totalDebris > 0 && discoveredDebris > 0)
                ? $"   <color=#555555>|</color>   <color=#AAAAAA>Debris: {discoveredDebris}/{totalDebris}</color>"
                : "";

            dialogItems.Add(new DialogGUILabel("<b><color=#FFAA00>✦ MICROBIOLOGY CODEX ✦</color></b>"));
            dialogItems.Add(new DialogGUILabel(
                $"<color=#CCCCCC>Life Catalogued:</color> <color=#88FF88>{discoveredLife}/{totalLife}</color>" +
                debrisStat +
                $"   <color=#555555>|</color>   " +
                $"<color=#CCCCCC>Science:</color> <color=#FFAA00>{science:F0}</color>",
                true
            ));
            
            dialogItems.Add(new DialogGUISpace(6f));
            
            // Class breakdown: discovered / total per Class.
            var classTallies = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            // Each category maps to [discovered, total], and the keys ignore case, so "Debris" and
            // "debris" share a tally. For example, three "Bacteria" species with two found give
            // [2,3], which shows as "Bacteria 2/3" in amber; at 3/3 it turns green.
            foreach (Microbe m in MicrobiologyDatabase.Instance.AllMicrobes)
            {
                if (!classTallies.ContainsKey(m.category)) classTallies[m.category] = new int[] { 0, 0 };
                classTallies[m.category][1]++;
                // Contains scans the discovered list, so this loop costs about all microbes times
                // discovered microbes.
                if (MicrobiologyDatabase.Instance.DiscoveredMicrobes.Contains(m)) classTallies[m.category][0]++;
            }
            var classesPresent = new List<string>();
            // Classes with no discoveries are left out of the breakdown, so their names and totals
            // never appear.
            foreach (var kvp in classTallies) if (kvp.Value[0] > 0) classesPresent.Add(kvp.Key);
            classesPresent.Sort(StringComparer.OrdinalIgnoreCase);
            if (classesPresent.Count > 0)
            {
                var classParts = new List<string>();
                foreach (string cl in classesPresent)
                {
                    int got = classTallies[cl][0];
                    int tot = classTallies[cl][1];
                    // Debris uses a neutral gray
                    string color = cl.Equals("Debris", StringComparison.OrdinalIgnoreCase) ? "#888888"
                                 : (got == tot ? "#88FF88" : "#FFCC44");
                    classParts.Add($"<color={color}>{cl} {got}/{tot}</color>");
                }
                // Middle-dot separator
                dialogItems.Add(new DialogGUILabel(
                    "<size=10>" + string.Join("  <color=#444444>·</color>  ", classParts.ToArray()) + "</size>", true));
            }

            dialogItems.Add(new DialogGUISpace(8f));

            // Hazard filter row
            string txtAll = currentHazardFilter == HazardFilter.All ? "<b><color=#FFFFFF>[All]</color></b>" : "<color=#888888>All</color>";
            // Labels are recomputed at each build: the active hazard filter is bracketed, bold and
            // coloured, and the rest stay grey.
            string txtSafe = currentHazardFilter == HazardFilter.Safe ? "<b><color=#88FF88>[Safe]</color></b>" : "<color=#888888>Safe</color>";
            string txtRisky = currentHazardFilter == HazardFilter.Risky ? "<b><color=#FFAA00>[Risky]</color></b>" : "<color=#888888>Risky</color>";
            string txtHaz = currentHazardFilter == HazardFilter.Hazardous ? "<b><color=#FF4444>[Hazardous]</color></b>" : "<color=#888888>Hazardous</color>";
            string txtHide = hideUndiscovered ? "<b><color=#44AAFF>[Hide ???]</color></b>" : "<color=#888888>Hide ???</color>";

            // Each click only changes state and calls RefreshDialog, which rebuilds the dialog so
            // the new highlight and list appear.
            dialogItems.Add(new DialogGUIHorizontalLayout(
                new DialogGUIButton(txtAll, () => { currentHazardFilter = HazardFilter.All; RefreshDialog(); }, 50, 22, true),
                new DialogGUIButton(txtSafe, () => { currentHazardFilter = HazardFilter.Safe; RefreshDialog(); }, 55, 22, true),
                new DialogGUIButton(txtRisky, () => { currentHazardFilter = HazardFilter.Risky; RefreshDialog(); }, 65, 22, true),
                new DialogGUIButton(txtHaz, () => { currentHazardFilter = HazardFilter.Hazardous; RefreshDialog(); }, 105, 22, true),
                new DialogGUISpace(12f),
                new DialogGUIButton(txtHide, () => { hideUndiscovered = !hideUndiscovered; RefreshDialog(); }, 90, 22, true),
                new DialogGUIFlexibleSpace()
            ));

            // ── Planet filter row — one button per planet the player has discovered from ──
            dialogItems.Add(new DialogGUISpace(4f));
            // Comes only from discovered microbes, so the planet row shows nothing for planets
            // where nothing has been found yet.
            List<string> knownPlanets = GetKnownPlanets();
            if (knownPlanets.Count > 0)
            {
                var planetButtons = new List<DialogGUIBase>();

                string txtAllP = currentPlanetFilter == "All" ? "<b><color=#FFFFFF>[All]</color></b>" : "<color=#888888>All</color>";
                planetButtons.Add(new DialogGUIButton(txtAllP,
                    () => { currentPlanetFilter = "All"; RefreshDialog(); }, 42, 22, true));

                foreach (string planet in knownPlanets)
                {
                    // Each button's closure keeps its own planet name, which it writes into
                    // currentPlanetFilter when clicked.
                    string capturedPlanet = planet;
                    // An exact comparison is enough here, because currentPlanetFilter is set from
                    // these same list values.
                    string label = currentPlanetFilter == planet
                        ? $"<b><color=#FFCC44>[{planet}]</color></b>"
                        : $"<color=#888888>{planet}</color>";
                    planetButtons.Add(new DialogGUIButton(label,
                        () => { currentPlanetFilter = capturedPlanet; RefreshDialog(); }, 75, 22, true));
                }

                planetButtons.Add(new DialogGUIFlexibleSpace());

                // Up to seven planet buttons at 75 px plus the 42 px "All" button take 567 px and
                // fit the row; an eighth would reach 642 px. Beyond seven, the row goes into a
                // 620×30 horizontal scroller.
                if (knownPlanets.Count > 7)
                    dialogItems.Add(new DialogGUIScrollList(new Vector2(620f, 30f), true, false,
                        new DialogGUIHorizontalLayout(planetButtons.ToArray())));
                else
                    dialogItems.Add(new DialogGUIHorizontalLayout(planetButtons.ToArray()));

                dialogItems.Add(new DialogGUISpace(4f));
            }

            // ── Sort row ──────────────────────────────────────────────────────────────────
            dialogItems.Add(new DialogGUIHorizontalLayout(
                new DialogGUILabel("<size=10><color=#666666>Sort:</color></size>  "),
                new DialogGUIButton(Styled(SortMode.Planet, "Planet"),
                    () => { currentSort = SortMode.Planet; RefreshDialog(); }, 72, 22, true),
                new DialogGUIButton(Styled(SortMode.Biome, "Biome"),
                    () => { currentSort = SortMode.Biome; RefreshDialog(); }, 65, 22, true),
                new DialogGUIButton(Styled(SortMode.Category, "Category"),
                    () => { currentSort = SortMode.Category; RefreshDialog(); }, 85, 22, true),
                new DialogGUIButton(Styled(SortMode.Discovery, "Discovery"),
                    () => { currentSort = SortMode.Discovery; RefreshDialog(); }, 90, 22, true),
                new DialogGUIButton(Styled(SortMode.Rarity, "Rarity"),
                    () => { currentSort = SortMode.Rarity; RefreshDialog(); }, 68, 22, true),
                new DialogGUIButton(Styled(SortMode.Hazard, "Hazard"),
                    () => { currentSort = SortMode.Hazard; RefreshDialog(); }, 68, 22, true),
                new DialogGUIFlexibleSpace()
            ));

            dialogItems.Add(new DialogGUISpace(8f));

            // Filter and Sort
            List<Microbe> displayList = GetFilteredSortedMicrobes();

            var scrollItems = new List<DialogGUIBase>();

            // With zero discoveries the guidance text is shown, even when a filter such as Hide
            // ??? is what emptied the list; otherwise the no-match message is shown.
            if (displayList.Count == 0)
            {
                string emptyMsg = (discovered == 0)
                    ? "\n<color=#888888>No microbes discovered yet.\n\nEquip a vessel with a Mystery Goo container and run a bioscan\nto begin cataloguing microbial life.</color>"
                    : "\n<color=#888888>No microbes match the current filter.</color>";
                scrollItems.Add(new DialogGUILabel(emptyMsg, true));
            }
            else
            {
                foreach (Microbe m in displayList)
                {
                    bool isDiscovered = MicrobiologyDatabase.Instance.DiscoveredMicrobes.Contains(m);
                    // Undiscovered entries always get the unknown icon, whatever the microbe's own
                    // iconPath.
                    Texture2D icon = GetSafeIcon(m, isDiscovered);

                    string title;
                    string description;

                    if (isDiscovered)
                    {
                        string discoveryDate = MicrobiologyDatabase.Instance.GetDiscoveryDate(m);
                        string discoverer    = MicrobiologyDatabase.Instance.GetDiscoverer(m);
                        // Picks one of four forms: discoverer and date, date only, discoverer
                        // only, or nothing when both are null.
                        string discoveryLine =
                            discoveryDate != null && discoverer != null
                                ? $"\n<size=10><color=#666666>Discovered by {discoverer} on {discoveryDate}</color></size>"
                                : discoveryDate != null
                                    ? $"\n<size=10><color=#666666>Discovered: {discoveryDate}</color></size>"
                                    : discoverer != null
                                        ? $"\n<size=10><color=#666666>Discovered by {discoverer}</color></size>"
                                        : "";

                        var discoveryBiomes = MicrobiologyDatabase.Instance.GetDiscoveryBiomes(m);
                        string discoveryBiomeLine = discoveryBiomes.Count > 0
                            ? $"\n<size=10><color=#6699CC>Found in: {string.Join(", ", discoveryBiomes)}</color></size>"
                            : "";

                        int sampleCount          = MicrobiologyDatabase.Instance.GetSampleRecoveryCount(m);
                        // Debris entries skip the sample count, lab status and trophic lines, and
                        // their title leaves out science and hazard.
                        bool isDebris            = m.category.Equals("Debris", StringComparison.OrdinalIgnoreCase);
                        string sampleCountLine = "";
                        if (!isDebris && sampleCount > 0)
                        {
                            sampleCountLine = $"\n<size=10><color=#888888>Samples recovered: {sampleCount}</color></size>";
                        }

                        // Lab-processing status line
                        string labLine = "";
                        string trophicLine = "";
                        if (!isDebris)
                        {
                            bool processed   = MicrobiologyDatabase.Instance.IsMicrobeProcessed(m);
                            if (processed)
                            {
                                labLine = "\n<size=10><color=#44CCFF>✔ Processed in Mobile Lab</color></size>";

                                // Show only revealed trophic relations
                                var revealed = MicrobiologyDatabase.Instance.GetRevealedTrophicRelations(m);
                                // The unconfirmed note is appended after any revealed relations
                                // and can appear alone when none are revealed yet.
                                bool hasHidden = MicrobiologyDatabase.Instance.HasHiddenTrophicRelations(m);

                                if (revealed.Count > 0)
                                {
                                    trophicLine = $"\n<size=10><color=#FF9944>Consumes: {string.Join(", ", revealed)}</color></size>";
                                }
                                if (hasHidden)
                                {
                                    trophicLine += "\n<size=10><color=#888888>  (further relations unconfirmed — process prey specimens)</color></size>";
                                }
                            }
                            else if (m.trophicRelations.Count > 0)
                            {
                                // Unprocessed species with no trophic relations get no lab line at
                                // all.
                                labLine = "\n<size=10><color=#888888>Lab processing required to reveal trophic data</color></size>";
                            }
                        }

                        if (isDebris)
                        {
                            title = $"<b>{m.DisplayName}</b>   <size=11><color=#AAAAAA>{m.CategoryTag}</color></size>{discoveryLine}{discoveryBiomeLine}";
                        }
                        else
                        {
                            title = $"<b>{m.DisplayName}</b>   <size=11><color=#88FF88>{m.CategoryTag}</color></size>   <color=#FFAA00>{m.ScienceDisplay}</color>   <size=11>{m.HazardDisplay}</size>{discoveryLine}{discoveryBiomeLine}{sampleCountLine}{labLine}{trophicLine}";
                        }
                        description = m.Description;
                    }
                    else
                    {
                        // A placeholder row; name, class and description stay hidden until the
                        // species is discovered.
                        title = $"<b>???</b>   <size=11><color=#888888>Unknown Microbe</color></size>";
                        description = $"<color=#888888>???</color>";
                    }

                    // Each row holds a 128×128 icon, a 15 px gap and the title over the
                    // description, followed by a 10 px gap.
                    scrollItems.Add(new DialogGUIHorizontalLayout(
                        new DialogGUIImage(new Vector2(128, 128), Vector2.zero, Color.white, icon),
                        new DialogGUISpace(15f),
                        new DialogGUIVerticalLayout(
                            new DialogGUILabel(title),
                            new DialogGUILabel(description)
                        )
                    ));
                    scrollItems.Add(new DialogGUISpace(10f));
                }
            }

            // A content-sized vertical layout holding the entries, inside a
            // fixed-height scroll viewport.
            DialogGUIBase[] scrollChildren = {
                new DialogGUIContentSizer(ContentSizeFitter.FitMode.Unconstrained, ContentSizeFitter.FitMode.PreferredSize, true),
                new DialogGUIVerticalLayout(scrollItems.ToArray())
            };
            // The content sizer fits the inner layout to its preferred height, which lets this
            // fixed 620×300 viewport scroll vertically.
            dialogItems.Add(new DialogGUIScrollList(
                new Vector2(620f, 300f),
                false,   // horizontal scroll
                true,    // vertical scroll
                new DialogGUIVerticalLayout(scrollChildren)
            ));

            dialogItems.Add(new DialogGUISpace(12f));

            // Close button
            dialogItems.Add(new DialogGUIHorizontalLayout(
                new DialogGUIFlexibleSpace(),
                new DialogGUIButton("Close", CloseCodex, 160, 32, true),
                new DialogGUIFlexibleSpace()
            ));

            // MultiOptionDialog with fixed size to fit standard KSP screens
            Rect windowRect = new Rect(0.5f, 0.5f, 680f, 640f);
            // The named window has an empty title and message and a fixed 680×640 size.
            MultiOptionDialog dialog = new MultiOptionDialog(
                "MicrobiologyCodexWindow",
                "",
                "",
                HighLogic.UISkin,
                windowRect,
                dialogItems.ToArray()
            );

            // Centered anchors place the popup mid-screen; it is not kept across scene loads, and
            // the true argument makes it modal.
            codexDialog = PopupDialog.SpawnPopupDialog(
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                dialog,
                false,
                HighLogic.UISkin,
                true,
                ""
            );

            // Restore scroll position across rebuilds, one frame later.
            StartCoroutine(RestoreScrollNextFrame());
        }

        /// <summary>
        /// Waits one frame so the new popup's layout exists before the scroll position is set. It
        /// then applies savedScrollPosition to the tallest ScrollRect, which is the 300 px entry
        /// list and not the 30 px planet scroller. It stops if the codex was closed in that frame.
        /// </summary>
        private IEnumerator RestoreScrollNextFrame()
        {
            yield return null;
            if (codexDialog == null) yield break;

            var scrollRects = codexDialog.GetComponentsInChildren<ScrollRect>();
            ScrollRect best = null;
            float bestHeight = 0f;
            foreach (var sr in scrollRects)
            {
                // A missing RectTransform counts as zero height and so is never chosen.
                float h = sr.GetComponent<RectTransform>()?.rect.height ?? 0f;
                if (h > bestHeight) { bestHeight = h; best = sr; }
            }
            if (best != null) best.verticalNormalizedPosition = savedScrollPosition;
        }

        /// <summary>
        /// Uses the same tallest-ScrollRect choice as RestoreScrollNextFrame so both act on the
        /// entry list. With no popup it returns and keeps the last saved value.
        /// </summary>
        private void SaveScrollPosition()
        {
            if (codexDialog == null) return;
            var scrollRects = codexDialog.GetComponentsInChildren<ScrollRect>();
            ScrollRect best = null;
            float bestHeight = 0f;
            foreach (var sr in scrollRects)
            {
                float h = sr.GetComponent<RectTransform>()?.rect.height ?? 0f;
                if (h > bestHeight) { bestHeight = h; best = sr; }
            }
            if (best != null) savedScrollPosition = best.verticalNormalizedPosition;
        }

        // Known planets = the distinct homePlanet values across the DISCOVERED microbes.
        // Alphabetical so the row stays stable between rebuilds.
        private List<string> GetKnownPlanets()
        {
            // The case-insensitive set merges "Kerbin" and "KERBIN" and keeps the casing seen
            // first.
            var planets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Microbe mb in MicrobiologyDatabase.Instance.DiscoveredMicrobes)
                planets.Add(mb.homePlanet);

            var sorted = new List<string>(planets);
            sorted.Sort(StringComparer.OrdinalIgnoreCase);
            return sorted;
        }

        // Filter + sort only.
        private List<Microbe> GetFilteredSortedMicrobes()
        {
            // Works on a copy, so RemoveAll and Sort below leave the database's list untouched.
            List<Microbe> list = new List<Microbe>(MicrobiologyDatabase.Instance.AllMicrobes);

            // Apply filters
            if (hideUndiscovered)
            {
                // The three filters narrow the list in turn: hide undiscovered, then hazard, then
                // planet.
                list.RemoveAll(m => !MicrobiologyDatabase.Instance.DiscoveredMicrobes.Contains(m));
            }
            if (currentHazardFilter != HazardFilter.All)
            {
                switch (currentHazardFilter)
                {
                    case HazardFilter.Safe:      list.RemoveAll(m => m.hazardLevel != HazardLevel.Safe); break;
                    case HazardFilter.Risky:     list.RemoveAll(m => m.hazardLevel != HazardLevel.Risky); break;
                    case HazardFilter.Hazardous: list.RemoveAll(m => m.hazardLevel != HazardLevel.Hazardous); break;
                }
            }
            if (currentPlanetFilter != "All")
            {
                list.RemoveAll(m => !m.homePlanet.Equals(currentPlanetFilter, StringComparison.OrdinalIgnoreCase));
            }

            // Base Sort: Discovered first
            list.Sort((a, b) => {
                // Puts discovered species before undiscovered ones, and with SortMode.None this is
                // the only ordering applied. List.Sort is not stable, so entries with equal keys
                // come out in unspecified order here and in the sorts below.
                bool aDisc = MicrobiologyDatabase.Instance.DiscoveredMicrobes.Contains(a);
                bool bDisc = MicrobiologyDatabase.Instance.DiscoveredMicrobes.Contains(b);
                // If only a is discovered, false.CompareTo(true) gives -1, so a sorts first.
                if (aDisc != bDisc) return bDisc.CompareTo(aDisc); // true > false
                return 0;
            });

            switch (currentSort)
            {
                case SortMode.Planet:
                    list.Sort((a, b) => string.Compare(a.homePlanet, b.homePlanet, StringComparison.OrdinalIgnoreCase));
                    break;
                case SortMode.Biome:
                    list.Sort((a, b) => string.Compare(a.biomes, b.biomes, StringComparison.OrdinalIgnoreCase));
                    break;
                case SortMode.Category:
                    list.Sort((a, b) => string.Compare(a.category, b.category, StringComparison.OrdinalIgnoreCase));
                    break;
                case SortMode.Rarity:
                    // Ascending spawnChance, so a species with chance 0.05 is listed before one
                    // with 0.3.
                    list.Sort((a, b) => a.spawnChance.CompareTo(b.spawnChance));
                    break;
                case SortMode.Hazard:
                    // b is compared against a, so the highest HazardSortKey comes first.
                    list.Sort((a, b) => b.HazardSortKey.CompareTo(a.HazardSortKey));
                    break;
                case SortMode.Discovery:
                    // The discovered list holds species in the order they were found, so a higher
                    // index is newer; undiscovered microbes (index -1) go last.
                    list.Sort((a, b) => MicrobiologyDatabase.Instance.DiscoveredMicrobes.IndexOf(b)
                        .CompareTo(MicrobiologyDatabase.Instance.DiscoveredMicrobes.IndexOf(a)));
                    break;
            }

            return list;
        }

        private Texture2D GetSafeIcon(Microbe microbe, bool isDiscovered)
        {
            // An undiscovered species, or one with an empty iconPath, uses the unknown-icon path.
            string iconPath = (isDiscovered && !string.IsNullOrEmpty(microbe.iconPath)) ? microbe.iconPath : UNKNOWN_ICON_PATH;

            Texture2D tex = GameDatabase.Instance.GetTexture(iconPath, false);

            if (tex == null)
            {
                Debug.LogWarning($"[Microbiology Codex] Failed to load icon: {iconPath} for {microbe.name}");
                if (fallbackIcons.TryGetValue(isDiscovered, out tex)) return tex;
                tex = new Texture2D(128, 128);
                // Discovered entries get a mid grey (0.4) and undiscovered ones a darker grey
                // (0.15), so the two cases stay distinct.
                Color fillColor = isDiscovered ? new Color(0.4f, 0.4f, 0.4f) : new Color(0.15f, 0.15f, 0.15f);
                for (int i = 0; i < 128; i++)
                    for (int j = 0; j < 128; j++)
                        tex.SetPixel(i, j, fillColor);
                // Apply uploads the SetPixel changes; without it, the texture would not show the
                // fill colour.
                tex.Apply();
                fallbackIcons[isDiscovered] = tex;
            }
            return tex;
        }

        /// <summary>
        /// Unlike CloseCodex, this leaves isOpen true. The scroll position is saved before Dismiss,
        /// because the scroll rect goes away with the popup.
        /// </summary>
        private void RefreshDialog()
        {
            // Save scroll position so it can be restored when the dialog is rebuilt
            SaveScrollPosition();
            if (codexDialog != null)
            {
                codexDialog.Dismiss();
                codexDialog = null;
            }
            BuildCodexDialog();
        }

        // Active sort is bold + gold + bracketed; the others stay muted.
        private string Styled(SortMode mode, string text)
        {
            // For example, Styled(SortMode.Rarity, "Rarity") returns "[Rarity]" in bold gold when
            // Rarity is active, and plain grey "Rarity" otherwise.
            return currentSort == mode ? "<b><color=#FFCC44>[" + text + "]</color></b>" : "<color=#888888>" + text + "</color>";
        }

        /// <summary>
        /// All skips hazard filtering; each other value keeps only microbes with the HazardLevel of
        /// the same name.
        /// </summary>
        private enum HazardFilter { All, Safe, Risky, Hazardous }
    }
}
