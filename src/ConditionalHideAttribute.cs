using System;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Shows the decorated field ONLY when a condition holds; otherwise it is hidden.
    ///
    /// The attribute is stateless: it only names the source member and the rule. The inspector drawing
    /// reads it to decide whether the field is shown.
    ///
    /// Two rules over the same attribute:
    ///
    ///  - Boolean source:  [ConditionalHide("showPropsGenerator", true)]   → visible when the source is true
    ///  - Enum source:      [ConditionalHide("mode", (int)MyEnum.Custom)]   → visible when the source enum equals the index
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property,
        Inherited = true, AllowMultiple = false)]
    public sealed class ConditionalHideAttribute : PropertyAttribute
    {
        /// <summary>Name of the serialized field OR readable property the condition is read from.</summary>
        public readonly string ConditionalSourceField;

        /// <summary>Required value when the source is a bool. Ignored for an enum source.</summary>
        public readonly bool ShowIfTrue;

        /// <summary>Required integer value when the source is an enum. Ignored for a bool source (0).</summary>
        public readonly int EnumIndex;

        /// <summary>Show this field when the named bool source equals <paramref name="showIfTrue"/>.</summary>
        public ConditionalHideAttribute(string boolFieldName, bool showIfTrue)
        {
            ConditionalSourceField = boolFieldName;
            ShowIfTrue = showIfTrue;
        }

        /// <summary>
        /// Show this field when the named ENUM source's current value, read as an integer, equals
        /// <paramref name="enumIndex"/>. Cast the enum member to int at the call site, e.g.
        /// <c>(int)AmbientOcclusionQuality.Custom</c>.
        /// </summary>
        public ConditionalHideAttribute(string enumFieldName, int enumIndex)
        {
            ConditionalSourceField = enumFieldName;
            EnumIndex = enumIndex;
        }
    }
}
