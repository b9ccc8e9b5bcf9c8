/*
 * Exercises popups and persistence by driving the scene as a player would. Popups opened by code
 * or by toolbar clicks are found by clone path under the scene canvas, and their buttons are
 * clicked. The save tests change state, save, then reload the last save or restart on the same
 * save folder and compare. The locale test switches the selected locale through the settings
 * dropdown. The help test runs frames to watch a notification appear and stop once its tracked
 * action is counted.
 */
using System.IO;
using System.Linq;
using CardEngine;
using EVROLIN;
using EVROLIN.GameUI;
using EVROLIN.Inventory;
using EVROLIN.Progression;
using EVROLIN.Save;
using EVROLIN.WorldMap;
using GameUI;
using TMPro;
using UltimateClean;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using Xunit;
using static Player.Program;

namespace Game.Tests
{
    /// <summary>Heroes and weapons popups, the run and the settings saved and loaded, the locale, the help notifications.</summary>
    public class UiAndSaveTests : GameTest
    {
        private const string Canvas = "Scene/SceneCanvas/";

        [Fact]
        public void HeroChooserOpensTheHeroDetailsOfAHeroAndReturnsTheChosenOne()
        {
            Boot(3);
            var hero = GameManagers.GetManager<CharactersManager>().Heroes[0];
            Hero chosen = null;
            // The popup is opened directly with a single hero and a callback that records the
            // selection; one frame lets it build its entries.
            Popup.CreateAndOpen(Resources.Load<HeroChooserPopup>("Popups/HeroChooserPopup"),
                new HeroChooserPopup.Parameters { heroes = new System.Collections.Generic.List<Hero> { hero }, onHeroSelected = selected => chosen = selected });
            PlayerLoopRunner.RunFrames(1);

            var entry = Canvas + "HeroChooserPopup(Clone)/Layout/HeroChooserEntry(Clone)";
            var heroName = hero.GetCharacterName().GetLocalizedString();
            Assert.Equal(heroName, Text(entry + "/CharacterInformation/Name"));

            // The entry's details button opens the details of its own hero; closing it calls back as cancelled.
            Click(entry + "/DetailsButton");
            var details = Find(Canvas + "HeroDetailsPopup(Clone)");
            // The details popup's character information holds the same hero instance.
            Assert.Same(hero, details.GetComponent<HeroDetailsPopup>().GetComponentInChildren<CharacterInformation>().CurrentCharacter);
            Assert.Equal(heroName, Text(Canvas + "HeroDetailsPopup(Clone)/CharacterInformation/Name"));
            bool? cancelled = null;
            // The listener is attached before the close click so that it records the flag the
            // popup passes.
            details.GetComponent<HeroDetailsPopup>().onCloseOrCancel.AddListener(c => cancelled = c);
            Click(Canvas + "HeroDetailsPopup(Clone)/CloseButton");
            Assert.Null(Find(Canvas + "HeroDetailsPopup(Clone)"));
            Assert.True(cancelled);

            // Clicking the entry's character information selects its hero and hands that instance
            // to the callback.
            Click(entry + "/CharacterInformation");
            Assert.Same(hero, chosen);
        }

        [Fact]
        public void RunSavedIsLoadedBackWithItsDeckInventoryMarkersAndIntels()
        {
            Boot(3);
            var decks = GameManagers.GetManager<DecksManager>();
            var inventory = GameManagers.GetManager<InventoryManager>();
            var markers = GameManagers.GetManager<PlayerMarkersManager>();
            var intels = GameManagers.GetManager<IntelsManager>();
            var worldMap = GameManagers.WorldMapComponent;
            var hero = GameManagers.GetManager<CharactersManager>().Heroes[0];

            // State saved by the forced save: one added card, two herbs, one intel on an uncharted
            // sector and a custom marker at (3, 4).
            decks.AddCardToDeck(hero.DeckID, Resources.Load<CardDescriptor>("Cards/PowerStrike"));
            inventory.AddItem(Resources.Load<ItemDescriptor>("Items/HealingHerbs"), 2);
            var unchartedSector = worldMap.EnumerateSectors().First(sector => !sector.IsCharted());
            var intelCoordinates = worldMap.ConvertToTileCoordinates(unchartedSector.GetSectorCenter());
            Assert.True(intels.AddIntel(intelCoordinates));
            markers.SetCustomMarker(new TypedCoordinates<TileCoordinates>(3, 4));
            SaveDataSingleton<RunSaveData>.ForceSave();

            // Cards are compared as sorted name@deck strings, so the manager's order is ignored;
            // items are compared in the inventory's own order.
            string Cards() => string.Join(",", decks.AllCards().Select(card => $"{card.CardDescriptor.name}@{card.DeckId}").OrderBy(c => c));
            var savedCards = Cards();
            var savedItems = string.Join(",", inventory.Items.Select(item => $"{item.item.name}x{item.quantity}"));

            // The run goes on after the save, then the last save is reloaded.
            decks.AddCardToDeck(hero.DeckID, Resources.Load<CardDescriptor>("Cards/Strike"));
            inventory.ClearInventory();
            markers.SetCustomMarker(new TypedCoordinates<TileCoordinates>(7, 7));
            intels.Intels.Clear();
            // The reload must undo every change made after the save: the extra Strike, the cleared
            // inventory and intels, and the marker at (7, 7).
            SaveManager.ReloadLastSave();

            Assert.Equal(savedCards, Cards());
            Assert.Equal(savedItems, string.Join(",", inventory.Items.Select(item => $"{item.item.name}x{item.quantity}")));
            Assert.Equal(new[] { new TypedCoordinates<TileCoordinates>(3, 4) }, markers.Markers.Select(marker => marker.coordinates));
            Assert.Equal(new[] { intelCoordinates }, intels.Intels.Select(intel => intel.intelCoordinates));
        }

        [Fact]
        public void SettingsChangedInTheSettingsPopupAreSavedAndLoadedBack()
        {
            Boot(3);
            var popup = Canvas + "SettingsPopup(Clone)/";
            var output = new StringWriter();
            // A script in the program's command language opens the settings, waits a frame, types
            // into the mail input and opens the quality dropdown. Empty output means no command
            // reported anything.
            Run(new StringReader($"click {Canvas}GameToolbar/SettingsButton\nframes 1\ntype {popup}Mail/Input player@example.com\nclick {popup}Graphics/Quality/Dropdown\n"), output);
            Assert.Equal("", output.ToString());
            // The dropdown lists the quality level names in Unity's order.
            Assert.Equal(QualitySettings.names, Find(popup + "Graphics/Quality/Dropdown/List").GetComponentsInChildren<TMP_Text>().Select(item => item.text));
            // The quality level is global to the process, so the finally block restores it whether
            // or not the asserts pass.
            var previousQuality = QualitySettings.GetQualityLevel();
            try
            {
                Click(popup + "Graphics/Quality/Dropdown/List/Item 1");
                Click(popup + "CloseButton");

                // A restart on the same save folder reads the settings that the closed popup saved.
                QualitySettings.SetQualityLevel(previousQuality);
                Restart();
                Assert.Equal(1, GameSettings.ActiveSave.qualityLevel);

                // And the next settings popup shows them.
                Click(Canvas + "GameToolbar/SettingsButton", 2);
                Assert.Equal("player@example.com", Find(popup + "Mail/Input").GetComponent<TMP_InputField>().text);
            }
            finally
            {
                QualitySettings.SetQualityLevel(previousQuality);
            }
        }

        [Fact]
        public void LocaleSelectedInTheSettingsChangesTheShownTexts()
        {
            Boot(3);
            Click(Canvas + "GameToolbar/SettingsButton", 2);
            var popup = Canvas + "SettingsPopup(Clone)/";
            Assert.Equal("Settings", Text(popup + "Title"));

            Click(popup + "Language/Dropdown");
            // Item 1 of the language dropdown is the fr locale. Selecting it closes the list and
            // changes the selected locale.
            Assert.Equal("fr", Text(popup + "Language/Dropdown/List/Item 1"));
            Click(popup + "Language/Dropdown/List/Item 1");
            Assert.Null(Find(popup + "Language/Dropdown/List"));
            Assert.Equal("fr", LocalizationSettings.SelectedLocale.Identifier.Code);
            Assert.Equal("Paramètres", Text(popup + "Title"));
            // An entry that the locale doesn't translate falls back to the root table.
            Assert.Equal("Choose a hero", new UnityEngine.Localization.LocalizedString("UI", "HERO_CHOOSER_TITLE").GetLocalizedString());
        }

        [Fact]
        public void HelpNotificationIsShownUntilTheTrackedActionIsDone()
        {
            Boot(3);
            var notifications = GameManagers.GetManager<NotificationManager>();
            var shown = 0;
            // Runs up to 5*60 frames, stopping at the first frame with a current notification. The
            // increment part runs one frame after each check.
            for (int frame = 0; frame < 5 * 60 && shown == 0; frame++, PlayerLoopRunner.RunFrame())
                if (notifications.Current != null) shown++;
            Assert.Equal("HELP_ACTIVE_DISCARD", notifications.Current?.message.TableEntryReference.Key);
            Assert.Equal("Active discard", Text("Scene/Managers/NotificationManager/Panel/Title"));

            // Once the active discard is used, the help is disabled for good (kept in the player prefs).
            GameManagers.GetManager<TrackingManager>().IncrementTrackingValue(TrackingManager.TrackingKeys.ActiveDiscardUsage, 1);
            // After the action is counted, a notification may still be current during the first
            // 4*60 frames, but none may appear after that, up to frame 8*60.
            for (int frame = 0; frame < 8 * 60; frame++, PlayerLoopRunner.RunFrame())
                Assert.True(notifications.Current == null || frame < 4 * 60);
            // UnityEngine.Object.Destroy takes effect at the end of the frame, so one frame is run
            // before the pref is read.
            Object.Destroy(Find("Scene/Managers/HelpManager"));
            PlayerLoopRunner.RunFrames(1);
            Assert.Equal(1, PlayerPrefs.GetInt("ActiveDiscardHelpNotification"));
        }
    }
}
