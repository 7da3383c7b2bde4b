/*
 * Checks that ConditionalHide rows appear only while their source field or property matches, and
 * that hidden rows leave no gap. HidingComponent pairs fields with bool sources, an enum source
 * compared to an int, private property sources and a source name that matches nothing. Shown draws
 * the inspector for a fresh component, checks that rows are packed 20 units apart and returns the
 * visible names in order.
 */
using System.Linq;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace UltimateDestructibleLandscape.Tests
{
    /// <summary>
    /// Custom is pinned to 5, so the attribute's int comparison uses the stored value, not the
    /// position in the enum.
    /// </summary>
    public enum Quality { Low, High, Custom = 5 }

    public sealed class HidingComponent : MonoBehaviour
    {
        public bool showExtras;
        public Quality quality;
        [ConditionalHide("showExtras", true)] public float extra;
        [ConditionalHide("showExtras", false)] public float simple;
        [ConditionalHide("quality", (int)Quality.Custom)] public int customSamples;
        [ConditionalHide("Advanced", true)] public float advancedOnly;
        [ConditionalHide("Mode", (int)Quality.High)] public float highOnly;
        /// <summary>
        /// Its source name matches no field or property, and every expectation below still lists
        /// it.
        /// </summary>
        [ConditionalHide("nowhere", true)] public float orphan;

        /// <summary>
        /// True for High and Custom, so advancedOnly hides only at Low.
        /// </summary>
        private bool Advanced => quality != Quality.Low;
        private Quality Mode => quality;
    }

    public class ConditionalHideTests
    {
        private static string[] Shown(bool showExtras, Quality quality)
        {
            UnityHost.ResetScene();
            var component = new GameObject("Hiding").AddComponent<HidingComponent>();
            component.showExtras = showExtras;
            component.quality = quality;
            var rows = Inspector.Draw(component);
            // Row i must sit at y = i * 20, which fails if a hidden field still reserves space.
            Assert.Equal(rows.Select((r, i) => i * 20f), rows.Select(r => r.Y));
            return rows.Select(r => r.Name).ToArray();
        }

        [Fact]
        public void FieldsShowOnlyWhileTheirSourceHoldsAndTakeNoRoomOtherwise()
        {
            // At Low with extras off, only the false-conditioned simple shows. At Custom with
            // extras on, simple hides, and highOnly stays hidden because Mode is Custom, not High.
            Assert.Equal(new[] { "showExtras", "quality", "simple", "orphan" }, Shown(false, Quality.Low));
            Assert.Equal(new[] { "showExtras", "quality", "extra", "customSamples", "advancedOnly", "orphan" }, Shown(true, Quality.Custom));
        }

        [Fact]
        public void PropertySourcesAreReadWhenNoSerializedFieldHasTheName()
        {
            // At High, advancedOnly and highOnly show only if the private properties Advanced and
            // Mode are read.
            Assert.Equal(new[] { "showExtras", "quality", "simple", "advancedOnly", "highOnly", "orphan" }, Shown(false, Quality.High));
        }
    }
}
