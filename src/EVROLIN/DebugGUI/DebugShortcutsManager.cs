/*
 * Binds single keys to cheat actions for debugging. Start looks up the game managers and registers
 * each shortcut with a description and a context mask. Update fires every shortcut whose key went
 * down this frame, but only while cheats are enabled in the active game settings and no text field
 * has keyboard focus. Each shortcut's context is compared with whether the battle manager reports
 * an ongoing battle. EnumerateShortcuts exposes the same list, optionally filtered by that test.
 */
using System;
using System.Collections.Generic;
using Battle;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using EVROLIN.Navigation;
using EVROLIN.Progression;
using EVROLIN.Save;
using EVROLIN.WorldMap;

using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.EventSystems;


namespace EVROLIN.DebugGUI
{
    class DebugShortcutsManager : MonoBehaviour
    {
        /// <summary>
        /// Flag values let a shortcut name several contexts. All sets every bit, so it passes
        /// whichever clause of MatchesContext applies.
        /// </summary>
        [Flags]
        public enum ShortcutContext
        {
            Battle = 1 << 0,
            FreeRoam = 1 << 1,
            All = ~0 
        }

        /// <summary>
        /// One binding; keyControl is resolved once in RegisterShortcut.
        /// </summary>
        public class Shortcut
        {
            public KeyControl keyControl;
            public Action action;
            public string description;
            public ShortcutContext context;
        }

        private BattleManager battleManager;

        /// <summary>
        /// Lazy iterator, so the context test runs while the caller enumerates and reflects the
        /// battle state at that moment. With false, every shortcut is returned in registration
        /// order.
        /// </summary>
        public IEnumerable<Shortcut> EnumerateShortcuts(bool shortcutMatchingContextOnly)
        {
            foreach (var shortcut in shortcuts)
            {
                if (shortcutMatchingContextOnly && !MatchesContext(shortcut))
                    continue;

                yield return shortcut;
            }
        }

        // Start is called once before the first execution of Update after the MonoBehaviour is created
        void Start()
        {
            // TryGetManager results may be null. Kill and heal are skipped when the characters
            // manager is missing, and teleport checks its manager inside the action.
            var charactersManager = GameManagers.TryGetManager<CharactersManager>();
            var playerMarkersManager = GameManagers.TryGetManager<PlayerMarkersManager>();
            var worldMapComponent = GameManagers.WorldMapComponent;

            battleManager = GameManagers.TryGetManager<BattleManager>();
            // Both actions act on whichever character is selected when the key is pressed, and do
            // nothing if none is.
            if (charactersManager != null)
            {
                RegisterShortcut("X", "Kill selected character", ShortcutContext.Battle, () =>
                {
                    var character = charactersManager.GetCurrentSelection();
                    if (character != null)
                        character.LifeComponent.Kill(null);
                });

                RegisterShortcut("H", "Heal selected character", ShortcutContext.Battle, () =>
                {
                    var character = charactersManager.GetCurrentSelection();
                    if (character != null)
                        character.LifeComponent.Heal();
                });
            }

            RegisterShortcut("D", "Draw a Card", ShortcutContext.Battle, () =>
            {
                // Forget discards the task returned by DrawCards, so the key press does not wait
                // for the draw.
                battleManager.CardsManager.DrawCards(1).Forget();
            });

            RegisterShortcut("T", "Teleport to Player Marker", ShortcutContext.FreeRoam, () =>
            {
                // Only the first marker is used as the destination; with no markers the key does
                // nothing.
                if (playerMarkersManager != null && playerMarkersManager.Markers.Count > 0)
                    worldMapComponent.TeleportAllHeroesToCoordinates(playerMarkersManager.Markers[0].coordinates);
            });

            RegisterShortcut("A", "Toggle Auto Save", ShortcutContext.All, () =>
            {
                RunSaveData.ActiveSave.autoSave = !RunSaveData.ActiveSave.autoSave;
            });
        }

        /// <summary>
        /// FindKeyOnCurrentKeyboardLayout picks the physical key that produces the given character
        /// on the current layout, so "A" follows the printed label on an AZERTY keyboard. With no
        /// keyboard, keyControl stays null.
        /// </summary>
        void RegisterShortcut(string layoutKey, string description, ShortcutContext context, Action action = null)
        {
            // Get a control based on the layout you're currently using.
            var key = Keyboard.current?.FindKeyOnCurrentKeyboardLayout(layoutKey);
            shortcuts.Add(new Shortcut { keyControl = key, action = action, description = description, context = context });
        }

        /// <summary>
        /// Returns true when an IMGUI control holds keyboard focus, or when the event system's
        /// selected object has a legacy or TextMeshPro input field. This keeps typed letters from
        /// triggering shortcuts.
        /// </summary>
        static bool IsTypingInInputField()
        {
            // Check if the keyboard is being focused on any `InputField` (Legacy) or `TMP_InputField`.
            if (GUIUtility.keyboardControl != 0)
                return true;

            var gao = EventSystem.current?.currentSelectedGameObject;
            if (gao != null && (gao.GetComponent<InputField>() != null || gao.GetComponent<TMP_InputField>() != null))
                return true;

            return false;
        }

        // Update is called once per frame
        void Update()
        {
            if (Keyboard.current == null || !GameSettings.ActiveSave.cheats.cheatsActive)
                return;

            if (IsTypingInInputField())
                return;

            // Every matching shortcut fires, so two shortcuts on the same key both run in the same
            // frame.
            foreach (var shortcut in shortcuts)
            {
                // wasPressedThisFrame is true only on the frame the key goes down, so holding the
                // key fires the action once.
                if (!shortcut.keyControl.wasPressedThisFrame)
                    continue;

                // Don't fire shortcut if context doesn't match.
                if (!MatchesContext(shortcut))
                    continue;

                shortcut.action?.Invoke();
            }
        }

        /// <summary>
        /// A missing battle manager counts as free roam. Example while in battle: a Battle shortcut
        /// passes the first clause, FreeRoam fails both clauses, and a context of zero never
        /// matches.
        /// </summary>
        bool MatchesContext(Shortcut shortcut)
        {
            bool inBattle = battleManager != null && battleManager.IsInBattle();
            return shortcut.context.HasFlag(ShortcutContext.Battle) && inBattle ||
                   shortcut.context.HasFlag(ShortcutContext.FreeRoam) && !inBattle;
        }

        List<Shortcut> shortcuts = new();
    }
}
