/*
 * Provides a rebindable key that toggles bird form, and a flight energy meter. BirdBindings
 * registers the action with ZInput through reflection and moves any binding saved under an earlier
 * key to the current one. Each Update passes the button state and a gameplay gate to the toggle
 * tracker, which decides when to request a toggle. AddSettingsRow clones a row into the keyboard
 * settings grid and records the neighbouring buttons on a BirdBindingRow, so FinishSettingsRow
 * must run afterwards to wire controller navigation. BirdEnergy keeps one FlightEnergy per player
 * id, loaded lazily from the player's custom data and written back by Save; it steps the energy
 * each Tick, ends flight at zero and draws a meter above the stamina bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIRDUP.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace BIRDUP
{
    /// <summary>
    /// Owns BIRDUP's rebindable key action and gates it on Valheim's own input state.
    /// </summary>
    internal sealed class BirdBindings
    {
        /// <summary>
        /// Both strings come from DataMigration, so registration, migration and the settings row
        /// all use the same action name and prefs key.
        /// </summary>
        internal const string ActionName = DataMigration.ToggleAction;
        internal const string BindingSaveKey = DataMigration.BindingSaveKey;
        /// <summary>
        /// Open-instance delegate bound by reflection to ZInput's seven-argument AddButton
        /// overload; the first argument is the ZInput instance to call it on.
        /// </summary>
        private static readonly Action<ZInput, string, string, bool, bool, bool, float, float>
            AddButton = AccessTools.MethodDelegate<Action<ZInput, string, string, bool, bool, bool, float, float>>(
                AccessTools.Method(typeof(ZInput), "AddButton", new[] {
                    typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float) }));
        private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));
        /// <summary>
        /// Tracks the toggle button across frames; its Update returns true when a toggle should be
        /// requested.
        /// </summary>
        private BirdToggleInput input;

        /// <summary>
        /// Returns early when controls is null or the action is already defined, so repeated calls
        /// never add a second button.
        /// </summary>
        internal static void Register(ZInput controls, bool restoreSaved)
        {
            if (controls == null || controls.GetButtonDef(ActionName) != null)
            {
                return;
            }
            AddButton(controls, ActionName, string.Empty, false, true, true, 0f, 0f);
            // When the binding was found only under the previous key, it is copied to the current
            // key before use, so later reads and saves need only the current key.
            string source = DataMigration.SelectBindingSaveKey(PlatformPrefs.HasKey);
            if (source == DataMigration.PreviousBindingSaveKey)
            {
                PlatformPrefs.SetString(BindingSaveKey, PlatformPrefs.GetString(source, ""));
                source = BindingSaveKey;
            }
            // Migration still runs when restoreSaved is false; only applying the saved binding
            // depends on it.
            if (restoreSaved && source != null)
            {
                controls.GetButtonDef(ActionName)?.Rebind(PlatformPrefs.GetString(source, ""));
            }
        }

        internal void Update()
        {
            Player player = Player.m_localPlayer;
            // Without a local player or input system, the tracker still receives a released,
            // non-gameplay state each frame instead of keeping the last one.
            if (!player || ZInput.instance == null)
            {
                input.Update(false, false);
                return;
            }
            // Gameplay is false while settings are open, a key is being rebound, the radial or
            // build menu is shown, the player is not taking input, or the bird system reports it
            // cannot be used.
            bool gameplay = player && Hud.instance && !Settings.instance && !ZInput.s_IsRebindActive &&
                !Hud.InRadial() && !Hud.IsPieceSelectionVisible() && TakeInput(player) && Plugin.Instance.Birds.CanUse;
            if (input.Update(ZInput.GetButton(ActionName), gameplay))
            {
                Plugin.Instance.Birds.RequestToggle();
            }
        }

        /// <summary>
        /// rows and columns describe the grid as it stands. The method returns without changes when
        /// keys is empty or the row already exists. Every key row must share one parent with a
        /// GridLayoutGroup, or an error is logged.
        /// </summary>
        internal static void AddSettingsRow(List<KeySetting> keys, int rows, int columns,
            ref Button bottomLeft, ref Button bottomRight)
        {
            if (keys == null || keys.Count == 0 || keys.Any(key => key.m_keyName == ActionName))
            {
                return;
            }
            var template = keys[0].m_keyTransform;
            var grid = template ? template.parent.GetComponent<GridLayoutGroup>() : null;
            if (!grid || columns <= 0 || rows <= 0 || keys.Any(key =>
                !key.m_keyTransform || key.m_keyTransform.parent != template.parent))
            {
                Plugin.Instance.Error("Native bird binding row unavailable",
                    new InvalidOperationException("Keyboard binding grid changed."));
                return;
            }
            var row = UnityEngine.Object.Instantiate(template, template.parent);
            row.name = "BIRDUP Binding";
            var button = row.GetComponentInChildren<Button>(true);
            // The label is the first text element that is not inside the row's button.
            var label = row.GetComponentsInChildren<TMPro.TMP_Text>(true)
                .FirstOrDefault(text => button && !text.transform.IsChildOf(button.transform));
            if (!button || !label)
            {
                UnityEngine.Object.Destroy(row.gameObject);
                Plugin.Instance.Error("Native bird binding row unavailable",
                    new InvalidOperationException("Native key row template changed."));
                return;
            }
            label.text = "Bird form — BIRDUP";
            // A fresh event clears the click handlers copied from the template row.
            button.onClick = new Button.ButtonClickedEvent();
            row.SetSiblingIndex(keys[keys.Count - 1].m_keyTransform.GetSiblingIndex() + 1);
            // Keeps the previous bottom buttons before bottomLeft is overwritten, because
            // FinishSettingsRow needs them to link navigation.
            var birdRow = row.gameObject.AddComponent<BirdBindingRow>();
            birdRow.previousLeft = bottomLeft;
            birdRow.previousRight = bottomRight;
            keys.Add(new KeySetting {
                m_keyName = ActionName,
                m_keyTransform = row,
                m_blockedButtons = Array.Empty<KeyCode>()
            });
            (row.GetComponent<LayoutElement>() ?? row.gameObject.AddComponent<LayoutElement>()).ignoreLayout = true;
            grid.constraint = GridLayoutGroup.Constraint.FixedRowCount;
            grid.constraintCount = rows;
            row.anchorMin = row.anchorMax = Vector2.up;
            row.pivot = new Vector2(.5f, .5f);
            row.sizeDelta = grid.cellSize;
            // Centre of a new row under the last one in the first column. With top padding 10,
            // cell height 40, spacing 5 and 3 rows, y = -10 - 3*45 - 20 = -165.
            row.anchoredPosition = new Vector2(grid.padding.left + grid.cellSize.x * .5f,
                -grid.padding.top - rows * (grid.cellSize.y + grid.spacing.y) - grid.cellSize.y * .5f);
            var content = (RectTransform)grid.transform;
            // Room for one extra row. With the same numbers and bottom padding 10 this is 10 + 10
            // + 4*40 + 3*5 = 195. The content keeps at least its current height plus one row.
            float height = grid.padding.top + grid.padding.bottom + (rows + 1) * grid.cellSize.y + rows * grid.spacing.y;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(
                content.rect.height + grid.cellSize.y + grid.spacing.y, height));
            // The new button becomes the bottom-left button; bottomRight is left unchanged.
            bottomLeft = button;
        }

        /// <summary>
        /// Acts only when the bird row and its BirdBindingRow are present. Navigation is a struct,
        /// so each copy is edited and then assigned back. Up and right lead to the recorded
        /// neighbours, and the previous bottom-left button's down leads to the new button.
        /// </summary>
        internal static void FinishSettingsRow(List<KeySetting> keys)
        {
            var birdKey = keys?.FirstOrDefault(item => item.m_keyName == ActionName);
            var birdRow = birdKey != null
                ? birdKey.m_keyTransform.GetComponent<BirdBindingRow>() : null;
            if (!birdRow)
            {
                return;
            }
            var button = birdKey.m_keyTransform.GetComponentInChildren<Button>(true);
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = birdRow.previousLeft;
            navigation.selectOnRight = birdRow.previousRight;
            navigation.selectOnDown = navigation.selectOnLeft = null;
            button.navigation = navigation;
            if (birdRow.previousLeft)
            {
                navigation = birdRow.previousLeft.navigation;
                navigation.selectOnDown = button;
                birdRow.previousLeft.navigation = navigation;
            }
        }
    }

    internal sealed class BirdBindingRow : MonoBehaviour
    {
        internal Button previousLeft;
        internal Button previousRight;
    }

    internal sealed class BirdEnergy
    {
        /// <summary>
        /// Energy per player id, so switching characters in one session keeps each one's value
        /// without reading its save again.
        /// </summary>
        private readonly Dictionary<long, FlightEnergy> characters = new Dictionary<long, FlightEnergy>();
        private FlightEnergy current;
        private long currentId;
        private Hud hud;
        private RectTransform root, fill;
        private Image fillImage;
        private TMPro.TextMeshProUGUI label;
        /// <summary>
        /// -1 means no label text has been written yet. DestroyHud resets it so a rebuilt label
        /// gets its text.
        /// </summary>
        private int displayedEnergy = -1;

        /// <summary>
        /// Binds to the local player first, and is true only when its energy is above zero.
        /// </summary>
        internal bool CanFly
        {
            get
            {
                Bind(Player.m_localPlayer);
                return current != null && current.Value > 0;
            }
        }

        /// <summary>
        /// A missing player leaves the current binding as it is, while id 0 clears it. A repeated
        /// id returns at once; otherwise the cached energy is used, or a new one is built from the
        /// save.
        /// </summary>
        private void Bind(Player player)
        {
            if (!player)
            {
                return;
            }
            long id = player.GetPlayerID();
            if (id == 0)
            {
                current = null;
                currentId = 0;
                return;
            }
            if (current != null && currentId == id)
            {
                return;
            }
            if (!characters.TryGetValue(id, out current))
            {
                characters[id] = current = new FlightEnergy(FlightEnergy.ReadSave(player.m_customData));
            }
            currentId = id;
        }

        /// <summary>
        /// Writes only for the local player, storing the serialized energy under
        /// FlightEnergy.SaveKey in the custom data.
        /// </summary>
        internal void Save(Player player)
        {
            if (player != Player.m_localPlayer)
            {
                return;
            }
            Bind(player);
            if (current != null)
            {
                player.m_customData[FlightEnergy.SaveKey] = current.Save();
            }
        }

        /// <summary>
        /// While dead, in the intro, in a cutscene or teleporting, energy is not stepped at all.
        /// </summary>
        internal void Tick(Player player, float dt)
        {
            Bind(player);
            if (current == null || player.IsDead() || player.InIntro() || player.InCutscene() || player.IsTeleporting())
            {
                return;
            }
            var form = BirdForm.IsActive(player) ? player.GetComponent<BirdForm>() : null;
            bool flying = form && form.InFlight;
            current.Step(dt, flying, flying && form.IsSprinting);
            // When energy runs out in flight, the bird state is stopped locally, the form is ended
            // and the player is told why.
            if (flying && current.Value == 0)
            {
                Plugin.Instance.Birds.StopLocal();
                form.End(true, true);
                Plugin.Instance.Message("Flight energy depleted.");
            }
        }

        /// <summary>
        /// Centre anchors make position an offset from the parent's centre. SetParent with false
        /// keeps local values instead of world placement.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            var center = new Vector2(.5f, .5f);
            rect.anchorMin = rect.anchorMax = center;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// raycastTarget is off so the meter never blocks clicks. A supplied sprite is drawn
        /// sliced.
        /// </summary>
        private static Image Panel(RectTransform rect, Color color, Sprite sprite = null)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            if (sprite)
            {
                image.sprite = sprite;
                image.type = Image.Type.Sliced;
            }
            return image;
        }

        internal void UpdateHud()
        {
            var player = Player.m_localPlayer;
            Bind(player);
            // The meter is rebuilt when the Hud instance is replaced or the stamina bar moves to
            // another parent.
            if (root && (hud != Hud.instance || !hud || !hud.m_staminaBar2Root ||
                root.parent != hud.m_staminaBar2Root.parent))
            {
                DestroyHud();
            }
            // The meter is hidden, not destroyed, when energy is full, outside bird form, or when
            // the HUD is hidden or missing parts.
            if (!player || current == null || !Hud.instance || !Hud.instance.m_staminaBar2Root ||
                !Hud.instance.m_staminaText || current.Value >= FlightEnergy.Maximum || !BirdForm.IsActive(player) ||
                player.IsDead() || player.InIntro() || !Hud.instance.IsVisible() || Hud.IsUserHidden())
            {
                HideHud();
                return;
            }
            if (!root)
            {
                hud = Hud.instance;
                var stamina = hud.m_staminaBar2Root;
                root = Rect("BIRDUP Flight Energy", stamina.parent, Vector2.zero, new Vector2(208, 24));
                root.anchorMin = stamina.anchorMin;
                root.anchorMax = stamina.anchorMax;
                root.pivot = stamina.pivot;
                root.localScale = stamina.localScale;
                Panel(root, new Color(.05f, .07f, .09f, .9f));
                var track = Rect("Track", root, Vector2.zero, new Vector2(200, 16));
                Panel(track, new Color(.13f, .2f, .24f, .95f));
                // With a left-edge pivot at -100 inside the 200-wide track, the fill starts at the
                // track's left edge and grows to the right as its width changes.
                fill = Rect("Energy", track, new Vector2(-100, 0), new Vector2(200, 16));
                fill.pivot = new Vector2(0, .5f);
                var source = hud.m_staminaBar2Fast.m_bar.GetComponent<Image>();
                fillImage = Panel(fill, Color.cyan, source ? source.sprite : null);
                label = Rect("Label", root, Vector2.zero, new Vector2(204, 24))
                    .gameObject.AddComponent<TMPro.TextMeshProUGUI>();
                label.font = hud.m_staminaText.font;
                label.fontSharedMaterial = hud.m_staminaText.fontSharedMaterial;
                label.fontSize = 16;
                label.alignment = TMPro.TextAlignmentOptions.Center;
                label.raycastTarget = false;
                label.color = Color.white;
            }
            // Position and scale follow the stamina bar, placed 38 units above it, and are
            // assigned only when they differ.
            var position = hud.m_staminaBar2Root.anchoredPosition + new Vector2(0, 38);
            if (root.anchoredPosition != position)
            {
                root.anchoredPosition = position;
            }
            var scale = hud.m_staminaBar2Root.localScale;
            if (root.localScale != scale)
            {
                root.localScale = scale;
            }
            if (!root.gameObject.activeSelf)
            {
                root.gameObject.SetActive(true);
            }
            // The fill width scales with the ratio; at a quarter of Maximum it is 50 of 200. At a
            // ratio of .2 or below it turns orange.
            float ratio = (float)(current.Value / FlightEnergy.Maximum);
            var size = new Vector2(200 * ratio, 16);
            if (fill.sizeDelta != size)
            {
                fill.sizeDelta = size;
            }
            var color = ratio <= .2f ? new Color(.94f, .48f, .22f) : new Color(.35f, .8f, .88f);
            if (fillImage.color != color)
            {
                fillImage.color = color;
            }
            // Text is rebuilt only when the floored value changes; 57.9 and 57.1 both show 57.
            int display = Mathf.FloorToInt((float)current.Value);
            if (display != displayedEnergy)
            {
                displayedEnergy = display;
                label.text = display + "%";
            }
        }

        private void HideHud()
        {
            if (root && root.gameObject.activeSelf)
            {
                root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Clears every reference, so the next UpdateHud builds a new meter.
        /// </summary>
        internal void DestroyHud()
        {
            if (root)
            {
                UnityEngine.Object.Destroy(root.gameObject);
            }
            root = fill = null;
            label = null;
            fillImage = null;
            hud = null;
            displayedEnergy = -1;
        }
    }
}
