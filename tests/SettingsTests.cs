/*
 * Checks that the key-binding screen gains exactly one bird row, placed by hand, or none when its
 * layout differs. Game.OpenSettings builds the screen and can alter it first. The row is inserted
 * as m_keys[6] and given explicit navigation. A screen missing its grid, with a row moved out of
 * the grid or with a label removed must log a warning and leave nothing behind.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Xunit;

namespace BIRDUP.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The binding button sits under the row's key transform.
        /// </summary>
        static Button ButtonOf(KeySetting key) => key.m_keyTransform.GetComponentInChildren<Button>();

        [Fact]
        public void KeySettingsGainOneBirdRowUnderTheFirstColumn()
        {
            Host.Start();
            var screen = Game.OpenSettings();
            var keys = screen.m_keys;
            var row = keys[6].m_keyTransform;
            Assert.Equal(("BIRDUPToggle", "BIRDUP Binding", 6, "Bird form — BIRDUP"),
                (keys[6].m_keyName, row.name, row.GetSiblingIndex(), row.Find("Label").GetComponent<TMP_Text>().text));
            // ignoreLayout takes the row out of the grid, so its fixed anchored position holds,
            // and the parent is sized to 195 to fit it.
            Assert.True(row.GetComponent<LayoutElement>().ignoreLayout);
            Assert.Equal((new Vector2(160, -165), 195f), (row.anchoredPosition, ((RectTransform)row.parent).rect.height));
            var button = ButtonOf(keys[6]);
            // The row has its own onClick event and does not share the cloned one.
            Assert.NotSame(ButtonOf(keys[0]).onClick, button.onClick);
            // Navigation is set explicitly: up goes to key 2, right goes to key 5, and key 2's
            // down comes back to the row.
            Assert.Equal((Navigation.Mode.Explicit, ButtonOf(keys[2]), ButtonOf(keys[5]), button),
                (button.navigation.mode, button.navigation.selectOnUp, button.navigation.selectOnRight, ButtonOf(keys[2]).navigation.selectOnDown));
            // Calling SetupKeys again still leaves seven keys and one LayoutElement, so the row is
            // never added twice.
            screen.SetupKeys();
            Assert.Equal(7, keys.Count);
            Assert.Single(screen.GetComponentsInChildren<LayoutElement>(true));
        }

        [Theory]
        [InlineData("no grid")]
        [InlineData("rows apart")]
        [InlineData("no label")]
        public void AChangedKeyScreenAddsNoRow(string change)
        {
            Host.Start();
            Action<KeyboardMouseSettings> changed = change switch
            {
                "no grid" => screen => UnityEngine.Object.DestroyImmediate(screen.transform.GetComponentInChildren<GridLayoutGroup>()),
                "rows apart" => screen => screen.m_keys[3].m_keyTransform.SetParent(screen.transform),
                _ => screen => UnityEngine.Object.DestroyImmediate(screen.m_keys[0].m_keyTransform.Find("Label").gameObject),
            };
            var screen = Game.OpenSettings(changed);
            Assert.Equal(6, screen.m_keys.Count);
            Assert.Contains("[Warning:    BIRDUP] Native bird binding row unavailable", Host.Log.ToString());
            // After a refusal, no row and no stray clone object remain.
            Assert.DoesNotContain(screen.transform.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("BIRDUP") || t.name.EndsWith("(Clone)"));
        }
    }
}
