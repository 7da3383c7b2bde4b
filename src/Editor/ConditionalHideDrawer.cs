/*
 * Editor-only drawer for [ConditionalHide]: the decorated field is drawn, and takes its height, only while
 * its source holds. The source is the serialized field named by the attribute beside the decorated one, or
 * else a readable property of that name on the component; a name found in neither leaves the field shown.
 */
using System;
using System.Reflection;
using UnityEditor;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// Shows a <see cref="ConditionalHideAttribute"/> field only while its condition holds; a hidden field
    /// takes no room (its height also cancels the inspector's spacing after it).
    /// </summary>
    [CustomPropertyDrawer(typeof(ConditionalHideAttribute))]
    public sealed class ConditionalHideDrawer : PropertyDrawer
    {
        public override void OnGUI(Rect position, SerializedProperty property, GUIContent label)
        {
            if (IsShown(property)) EditorGUI.PropertyField(position, property, label, true);
        }

        public override float GetPropertyHeight(SerializedProperty property, GUIContent label)
        {
            return IsShown(property)
                ? EditorGUI.GetPropertyHeight(property, label, true)
                : -EditorGUIUtility.standardVerticalSpacing;
        }

        /// <summary>
        /// Bool sources are compared with ShowIfTrue, enum (or int) sources as integers with EnumIndex.
        /// </summary>
        bool IsShown(SerializedProperty property)
        {
            var hide = (ConditionalHideAttribute)attribute;
            string path = property.propertyPath;
            path = path.Substring(0, path.LastIndexOf('.') + 1) + hide.ConditionalSourceField;
            SerializedProperty source = property.serializedObject.FindProperty(path);
            if (source != null)
            {
                if (source.propertyType == SerializedPropertyType.Boolean) return source.boolValue == hide.ShowIfTrue;
                if (source.propertyType == SerializedPropertyType.Enum) return source.intValue == hide.EnumIndex;
                return true;
            }

            object target = property.serializedObject.targetObject;
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            PropertyInfo getter = null;
            for (Type t = target.GetType(); t != null && getter == null; t = t.BaseType)
                getter = t.GetProperty(hide.ConditionalSourceField, Flags);
            object value = getter != null && getter.CanRead ? getter.GetValue(target) : null;
            if (value is bool b) return b == hide.ShowIfTrue;
            if (value is Enum || value is int) return Convert.ToInt32(value) == hide.EnumIndex;
            return true;
        }
    }
}
