// Stand-in for Unity's legacy UI (UnityEngine.UI) and UnityEvent (UnityEngine.Events). It is NOT
// the real thing: nothing is drawn or laid out; the components hold the values the scripts set and
// the host prints, and the events call their listeners. Persistent listeners (the ones a prefab
// names, like the Inspector's) are found by name when the event is invoked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Holds the persistent listeners: "Type.Method" or "Type.Method(arg)", called on the nearest
    /// component of that type at or above the owner. They run first, in order, on each Invoke.
    /// </summary>
    public abstract class UnityEventBase
    {
        readonly List<(Component owner, string call)> persistent = new List<(Component, string)>();

        internal void AddPersistentListener(Component owner, string call)
        {
            persistent.Add((owner, call));
        }

        /// <summary>Runs the persistent listeners; value is the event's own argument when hasValue.</summary>
        protected void InvokePersistent(bool hasValue, object value)
        {
            foreach (var (owner, call) in persistent.ToArray())
                Engine.Safely(() => CallPersistent(owner, call, hasValue, value));
        }

        static void CallPersistent(Component owner, string call, bool hasValue, object value)
        {
            if (owner == null) return;
            string head = call, arg = null;
            int open = call.IndexOf('(');
            if (open >= 0)
            {
                head = call.Substring(0, open).Trim();
                arg = call.Substring(open + 1, call.LastIndexOf(')') - open - 1).Trim();
                if (arg.Length == 0) arg = null;
            }
            int dot = head.LastIndexOf('.');
            string typeName = head.Substring(0, dot), methodName = head.Substring(dot + 1);

            Type type = Prefab.TypeNamed(typeName);
            Component target = null;
            for (Transform t = owner.transform; t != null && target == null; t = t.parent)
                target = t.GetComponent(type);
            if (target == null)
                throw new InvalidOperationException("Persistent listener " + call + ": no " + typeName + " at or above " + owner.name);

            MethodInfo method = FindMethod(target.GetType(), methodName, arg != null ? 1 : hasValue ? 1 : 0)
                ?? FindMethod(target.GetType(), methodName, arg != null ? 1 : hasValue ? 0 : 1)
                ?? throw new InvalidOperationException("Persistent listener " + call + ": no method " + methodName + " on " + typeName);

            object[] args = new object[0];
            if (method.GetParameters().Length == 1)
            {
                Type p = method.GetParameters()[0].ParameterType;
                if (arg != null) args = new[] { Parse(arg, p) };
                else if (hasValue) args = new[] { value };
                else args = new[] { p.IsValueType ? Activator.CreateInstance(p) : null };
            }
            method.Invoke(target, args);
        }

        // By name and parameter count, public or not, on the type or its bases.
        static MethodInfo FindMethod(Type type, string name, int parameters)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public
                                       | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(flags))
                    if (m.Name == name && m.GetParameters().Length == parameters) return m;
            return null;
        }

        static object Parse(string arg, Type type)
        {
            if (type == typeof(string))
                return arg.Length >= 2 && arg[0] == '"' && arg[arg.Length - 1] == '"' ? arg.Substring(1, arg.Length - 2) : arg;
            if (type.IsEnum) return Enum.Parse(type, arg);
            return Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.RemoveAll(c => c == call);

        public void Invoke()
        {
            InvokePersistent(false, null);
            foreach (UnityAction call in calls.ToArray()) Engine.Safely(() => call());
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.RemoveAll(c => c == call);

        public void Invoke(T0 arg0)
        {
            InvokePersistent(true, arg0);
            foreach (UnityAction<T0> call in calls.ToArray()) Engine.Safely(() => call(arg0));
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Anything drawn on the UI: only its colour (white by default).</summary>
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public string text;
    }

    public class Image : Graphic
    {
        float fill = 1;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); } // as Unity: 0 to 1
        public Sprite sprite;
    }

    public class Slider : MonoBehaviour
    {
        public float value;
    }

    public class InputField : MonoBehaviour
    {
        public string text;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    /// <summary>Only a name the toggles point at; the toggles of one group switch each other off.</summary>
    public class ToggleGroup : MonoBehaviour { }

    public class Toggle : MonoBehaviour
    {
        public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();
        public ToggleGroup group;
        bool on;

        /// <summary>
        /// A change fires onValueChanged. Turned on in a group, the other (active) toggles of that
        /// group are turned off first, which fires theirs.
        /// </summary>
        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (on && group != null)
                    foreach (Toggle other in FindObjectsByType<Toggle>(FindObjectsSortMode.None))
                        if (other != this && other.group == group && other.isOn) other.isOn = false;
                onValueChanged.Invoke(on);
            }
        }

        /// <summary>Sets the state and fires nothing.</summary>
        public void SetIsOnWithoutNotify(bool value) => on = value;
    }
}
