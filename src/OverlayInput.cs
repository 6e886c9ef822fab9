/*
 * Tracks which overlay page owns input, and blocks game input while a page is open or while the
 * input that closed it is still held. Open saves the cursor state, Close restores it and starts
 * draining, and Tick must run each frame to keep the cursor free and to end the drain. Harmony
 * prefixes skip player input, player action sets, the escape menu, the title menu and UI event
 * processing while Blocked is true.
 */
using BepInEx;
using HarmonyLib;
using InControl;
using UnityEngine;
using UnityEngine.EventSystems;

namespace CyroTix;

// One authority for the client surfaces that can own the keyboard, mouse and controller while the
// match remains alive underneath. Normal movement, aiming, native actions, pause and the game's own
// menu-navigation state do not continue behind a visible panel.
internal static class OverlayInput
{
    /// <summary>
    /// Cursor visibility and lock mode are captured when the first page opens and restored by
    /// Close.
    /// </summary>
    private static bool previousCursor;
    private static bool draining;
    private static CursorLockMode previousLock;
    /// <summary>
    /// Draining waits at least two frames and ends at most 0.24 unscaled seconds after closing. For
    /// example, a close at frame 100 and time 5.0 starts release checks at frame 102 and forces
    /// release at 5.24.
    /// </summary>
    private static int releaseFrame;
    private static float releaseDeadline;

    internal static OverlayPage Page { get; private set; }
    internal static bool Blocked => Page != OverlayPage.None || draining;

    internal static bool Open(OverlayPage page, OverlayPage from = OverlayPage.None)
    {
        // To switch pages, the caller passes the current page as from, as in Open(B, A) while A is
        // open. Open(A) while A is already open returns false.
        if (page == OverlayPage.None || Page != from) return false;
        // Saving on a page-to-page switch would capture the overlay's own unlocked, visible
        // cursor.
        if (from == OverlayPage.None)
        {
            previousCursor = Cursor.visible;
            previousLock = Cursor.lockState;
        }
        Page = page;
        // Reopening during a drain cancels the pending release.
        draining = false;
        if (EventSystem.current) EventSystem.current.SetSelectedGameObject(null);
        // Tick runs now so the cursor is unlocked on this same frame.
        Tick();
        return true;
    }

    internal static void Close(OverlayPage page)
    {
        // A close request for a page that is not current is ignored.
        if (Page != page) return;
        Page = OverlayPage.None;
        draining = true;
        releaseFrame = Time.frameCount + 2;
        releaseDeadline = Time.unscaledTime + 0.24f;
        Cursor.lockState = previousLock;
        Cursor.visible = previousCursor;
        GUIUtility.keyboardControl = 0;
    }

    internal static void Tick()
    {
        if (Page != OverlayPage.None)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return;
        }

        // Do not return ownership while the key or button which closed the overlay is still
        // physically down; firing or reload must not be able to follow immediately. Native actions
        // resume once every input control reports released or the short deadline has passed.
        if (!draining || Time.frameCount < releaseFrame) return;
        // Unscaled time lets the deadline pass even when time scale is zero.
        if (Time.unscaledTime >= releaseDeadline)
        {
            draining = false;
            return;
        }
        if (Input.anyKey) return;
        foreach (var device in InputManager.Devices)
            foreach (var control in device.Controls)
                if (control.IsPressed) return;
        draining = false;
    }

    [HarmonyPatch(typeof(GeneralInput), "Update")]
    private static class PlayerInput
    {
        private static bool Prefix(GeneralInput __instance)
        {
            // Only players for which Combat.Owns returns true are frozen.
            if (!Blocked || !Combat.Owns(__instance.GetComponent<Player>())) return true;

            // Clearing the directions stops the character from carrying on with its last movement
            // or aim.
            __instance.ResetInput();
            __instance.direction = Vector3.zero;
            __instance.latestPressedDirection = Vector3.zero;
            return false;
        }
    }

    // Named native InControl actions must also stop, since they are read independently of
    // GeneralInput. Only the players' action sets are cleared.
    [HarmonyPatch(typeof(PlayerActionSet), "Update")]
    private static class NativeActions
    {
        private static bool Prefix(PlayerActionSet __instance)
        {
            // Action sets that are not PlayerActions keep updating.
            if (!Blocked || __instance is not PlayerActions) return true;
            __instance.ClearInputState();
            return false;
        }
    }

    // Bypassing the escape menu's Update prevents a stale pause press from opening the game's
    // independent menu under an active mod panel.
    [HarmonyPatch(typeof(EscapeMenuHandler), "Update")] private static class Pause
    {
        private static bool Prefix() => !Blocked;
    }

    // Do not consider the vanilla title menu while a blocking panel owns the screen.
    [HarmonyPatch(typeof(MenuControllerHandler), "Update")] private static class Menu
    {
        private static bool Prefix() => !Blocked;
    }

    // Pointer-triggered tooltips and title controls share EventSystem.current with the mod's uGUI
    // buttons. This separate pointer guard stops UI event processing under any blocking panel.
    [HarmonyPatch(typeof(StandaloneInputModule), nameof(StandaloneInputModule.Process))]
    private static class UiEvents
    {
        private static bool Prefix() => !Blocked;
    }
}
