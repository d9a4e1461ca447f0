/*
 * Creates one persistent object at the main menu that owns a toolbar button for opening and
 * closing the codex. Awake keeps only the first instance alive across scene loads. Start
 * subscribes to the launcher's ready and destroyed events, and OnDestroy unsubscribes and removes
 * any button. Clicks are forwarded to MicrobiologyCodexUI.Instance. Every frame, Update copies the
 * codex's open state back onto the button.
 */
using System.Collections.Generic;
using KSP.UI.Screens;
using MicrobiologyExpansion;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public class MicrobiologyCore : MonoBehaviour
{
    private static MicrobiologyCore Instance;
    private ApplicationLauncherButton toolbarButton;

    // Texture paths — relative to GameData root, no extension.
    private const string ICON_REGULAR = "MicrobiologyExpansion/Icons/Toolbar_Icon";
    private const string ICON_ACTIVE  = "MicrobiologyExpansion/Icons/Toolbar_Icon_Active";

    private void Awake()
    {
        // A second copy destroys itself, so only one button owner and one set of event handlers
        // exist.
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        Debug.Log("[Microbiology Expansion] Core initialized.");
    }

    private void Start()
    {
        GameEvents.onGUIApplicationLauncherReady.Add(OnGUIAppLauncherReady);
        GameEvents.onGUIApplicationLauncherDestroyed.Add(OnGUIAppLauncherDestroyed);
    }

    private void OnDestroy()
    {
        GameEvents.onGUIApplicationLauncherReady.Remove(OnGUIAppLauncherReady);
        GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnGUIAppLauncherDestroyed);

        // The launcher may already be gone during teardown, so the button is removed only while
        // both exist.
        if (toolbarButton != null && ApplicationLauncher.Instance != null)
        {
            ApplicationLauncher.Instance.RemoveModApplication(toolbarButton);
            toolbarButton = null;
        }

        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        // Until the launcher is ready there is no button to keep in step.
        if (toolbarButton == null) return;

        bool codexOpen = MicrobiologyCodexUI.Instance != null && MicrobiologyCodexUI.Instance.IsOpen;

        // Keep the button visually in sync with the codex state.
        if (codexOpen)
            toolbarButton.SetTrue(false);   // button active
        else
            toolbarButton.SetFalse(false);  // button inactive
    }

    // -----------------------------------------------------------------
    // Toolbar: one button that toggles the codex
    // -----------------------------------------------------------------
    private void OnGUIAppLauncherReady()
    {
        // The ready event can fire again after scene changes, and this guard stops a second button
        // from being added.
        if (toolbarButton != null) return;

        Texture2D regularTex = GameDatabase.Instance.GetTexture(ICON_REGULAR, false);
        Texture2D activeTex  = GameDatabase.Instance.GetTexture(ICON_ACTIVE, false);

        // A missing texture is only logged; the button is still added, using whatever regularTex
        // holds.
        if (regularTex == null)
            Debug.LogWarning("[Microbiology Expansion] Toolbar_Icon texture not found at: " + ICON_REGULAR);
        if (activeTex == null)
            Debug.LogWarning("[Microbiology Expansion] Toolbar_Icon_Active texture not found at: " + ICON_ACTIVE);

        // The button appears only in the Space Center, Flight, VAB and SPH scenes listed below.
        toolbarButton = ApplicationLauncher.Instance.AddModApplication(
            OnToolbarButtonTrue,    // fires when button is activated (clicked) → open codex
            OnToolbarButtonFalse,  // fires when button is deactivated → close codex
            null,                   // onHoverGained
            null,                   // onHoverLost
            null,                   // onEnable
            null,                   // onDisable
            ApplicationLauncher.AppScenes.SPACECENTER | ApplicationLauncher.AppScenes.FLIGHT
                | ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH,
            regularTex);

        Debug.Log("[Microbiology Expansion] Toolbar button added.");
    }

    private void OnToolbarButtonTrue()
    {
        // If no codex exists in this scene, the button turns on but IsOpen stays false. Update
        // then switches the button back off on the next frame.
        if (MicrobiologyCodexUI.Instance != null)
            MicrobiologyCodexUI.Instance.OpenCodex();
        else
            Debug.LogWarning("[Microbiology Expansion] CodexUI instance not available in this scene.");
    }

    private void OnToolbarButtonFalse()
    {
        if (MicrobiologyCodexUI.Instance != null)
            MicrobiologyCodexUI.Instance.CloseCodex();
    }

    private void OnGUIAppLauncherDestroyed()
    {
        if (toolbarButton != null)
        {
            // Dropping the reference lets the next ready event add a fresh button.
            ApplicationLauncher.Instance.RemoveModApplication(toolbarButton);
            toolbarButton = null;
        }
    }

    // Debug helper — call from the KSP console or another script
    public static void DebugDiscoverAllMicrobes()
    {
        // Does nothing when the database has not been created.
        if (MicrobiologyDatabase.Instance != null)
            MicrobiologyDatabase.Instance.DebugDiscoverAllMicrobes();
    }
}
