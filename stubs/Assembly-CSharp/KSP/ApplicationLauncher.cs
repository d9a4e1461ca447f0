// Stand-in for the game (Kerbal Space Program), not the game itself: the toolbar's application
// launcher, only as far as the add-on uses it. Instance's setter, Buttons and Click are the host's.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Callback onTrue;
        internal Callback onFalse;
        public bool IsOn { get; private set; }
        public Texture texture;

        /// <summary>Sets the state; calls onTrue only when makeCall is true.</summary>
        public void SetTrue(bool makeCall)
        {
            IsOn = true;
            if (makeCall) onTrue?.Invoke();
        }

        public void SetFalse(bool makeCall)
        {
            IsOn = false;
            if (makeCall) onFalse?.Invoke();
        }

        /// <summary>Host side: the player clicks the button.</summary>
        public void Click()
        {
            if (IsOn) SetFalse(true);
            else SetTrue(true);
        }
    }

    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes
        {
            SPACECENTER = 1,
            FLIGHT = 2,
            VAB = 4,
            SPH = 8,
        }

        public static ApplicationLauncher Instance { get; set; }

        /// <summary>Host side: the buttons on the toolbar.</summary>
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, texture = texture };
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => Buttons.Remove(button);
    }
}
