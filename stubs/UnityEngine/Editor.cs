// Stand-in for Unity's editor: the property-drawer API (UnityEditor) that src/Editor/ scripts call, the
// Rect and GUIContent they take, the Scene view's camera, and a small Inspector (stand-in only) playing
// Unity's part: it walks a component's serialized fields in order and draws each through its
// [CustomPropertyDrawer], if any.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEngine
{
    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }
}

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CustomPropertyDrawer : Attribute
    {
        internal readonly Type Type;

        public CustomPropertyDrawer(Type type)
        {
            Type = type;
        }
    }

    public abstract class PropertyDrawer
    {
        public PropertyAttribute attribute { get; internal set; }

        public virtual void OnGUI(Rect position, SerializedProperty property, GUIContent label)
        {
        }

        public virtual float GetPropertyHeight(SerializedProperty property, GUIContent label)
        {
            return EditorGUIUtility.singleLineHeight;
        }
    }

    public enum SerializedPropertyType
    {
        Generic = -1,
        Integer = 0,
        Boolean = 1,
        Float = 2,
        String = 3,
        Enum = 7,
    }

    public class SerializedObject
    {
        public Object targetObject { get; }

        public SerializedObject(Object target)
        {
            targetObject = target;
        }

        /// <summary>Top-level paths only (a field's path is its name).</summary>
        public SerializedProperty FindProperty(string propertyPath)
        {
            return Properties.FirstOrDefault(p => p.propertyPath == propertyPath);
        }

        /// <summary>Stand-in only: the serialized fields as Unity picks them (base class first, in declaration order).</summary>
        internal IEnumerable<SerializedProperty> Properties
        {
            get
            {
                var chain = new List<Type>();
                for (Type t = targetObject.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType) chain.Insert(0, t);
                return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    .Where(JsonUtility.IsSerialized)
                    .Select(f => new SerializedProperty(this, f));
            }
        }
    }

    /// <summary>The Scene view; none is open until the host (or a test) sets one with its camera.</summary>
    public sealed class SceneView
    {
        public static SceneView lastActiveSceneView { get; set; }
        public Camera camera { get; set; }
    }

    public class SerializedProperty
    {
        internal readonly FieldInfo Field;

        internal SerializedProperty(SerializedObject serializedObject, FieldInfo field)
        {
            this.serializedObject = serializedObject;
            Field = field;
        }

        public SerializedObject serializedObject { get; }
        public string name => Field.Name;
        public string propertyPath => Field.Name;
        object Value => Field.GetValue(serializedObject.targetObject);
        public bool boolValue => (bool)Value;
        public int intValue => Convert.ToInt32(Value);

        public SerializedPropertyType propertyType
        {
            get
            {
                Type t = Field.FieldType;
                if (t == typeof(bool)) return SerializedPropertyType.Boolean;
                if (t.IsEnum) return SerializedPropertyType.Enum;
                if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(uint)) return SerializedPropertyType.Integer;
                if (t == typeof(float) || t == typeof(double)) return SerializedPropertyType.Float;
                return t == typeof(string) ? SerializedPropertyType.String : SerializedPropertyType.Generic;
            }
        }
    }

    public static class EditorGUIUtility
    {
        public static float singleLineHeight => 18f;
        public static float standardVerticalSpacing => 2f;
    }

    public static class EditorGUI
    {
        /// <summary>Draws nothing: records the row so the host can see which fields were shown.</summary>
        public static bool PropertyField(Rect position, SerializedProperty property, GUIContent label, bool includeChildren)
        {
            Inspector.Drawn.Add(new InspectorRow(property.name, position.y, position.height));
            return false;
        }

        public static float GetPropertyHeight(SerializedProperty property, GUIContent label, bool includeChildren)
        {
            return EditorGUIUtility.singleLineHeight;
        }
    }

    /// <summary>Stand-in only: one field drawn by the Inspector, at y with its height.</summary>
    public sealed record InspectorRow(string Name, float Y, float Height);

    /// <summary>
    /// Stand-in only: Unity's inspector. Draw walks the target's serialized fields (skipping [HideInInspector]),
    /// asks each field's drawer (found by [CustomPropertyDrawer] on its first PropertyAttribute that has one) for
    /// its height and draws it at the running y, fields without a drawer at the default height; a standard
    /// vertical spacing follows every field. Returns the rows EditorGUI.PropertyField drew.
    /// </summary>
    public static class Inspector
    {
        internal static readonly List<InspectorRow> Drawn = new List<InspectorRow>();
        static readonly Dictionary<Type, Type> _drawers = new Dictionary<Type, Type>();

        public static IReadOnlyList<InspectorRow> Draw(Object target)
        {
            Drawn.Clear();
            float y = 0f;
            foreach (SerializedProperty property in new SerializedObject(target).Properties)
            {
                if (property.Field.IsDefined(typeof(HideInInspector), true)) continue;
                var label = new GUIContent(property.name);
                var attribute = property.Field.GetCustomAttributes<PropertyAttribute>(true).FirstOrDefault(a => DrawerType(a.GetType()) != null);
                PropertyDrawer drawer = null;
                if (attribute != null)
                {
                    drawer = (PropertyDrawer)Activator.CreateInstance(DrawerType(attribute.GetType()));
                    drawer.attribute = attribute;
                }
                float height = drawer != null ? drawer.GetPropertyHeight(property, label) : EditorGUI.GetPropertyHeight(property, label, true);
                var position = new Rect(0f, y, 300f, height);
                if (drawer != null) drawer.OnGUI(position, property, label);
                else EditorGUI.PropertyField(position, property, label, true);
                y += height + EditorGUIUtility.standardVerticalSpacing;
            }
            return Drawn.ToArray();
        }

        static Type DrawerType(Type attributeType)
        {
            if (!_drawers.TryGetValue(attributeType, out Type drawer))
            {
                drawer = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a == typeof(Object).Assembly || a.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine"))
                    .SelectMany(a => a.GetTypes())
                    .FirstOrDefault(t => typeof(PropertyDrawer).IsAssignableFrom(t) && !t.IsAbstract
                        && t.GetCustomAttributes<CustomPropertyDrawer>().Any(c => c.Type == attributeType));
                _drawers[attributeType] = drawer;
            }
            return drawer;
        }
    }
}
