// Stand-in for the maker's accessibility library (BelveNex.Accessibility): the window and object
// match rules and bindings that the Window trigger reads, and a plain Engine whose IWindow finds a
// window's objects among its child windows (through user32), matched on their title and class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelveNex.Triggers.Runtime;
using BelveNex.Utilities.WinApi;

namespace BelveNex.Accessibility.Bindings
{
    /// <summary>A property name and a wildcard (* and ?) the property's text must match.</summary>
    public class PropertyMatchRule
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsNamed(string name) => string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);
        public bool IsMatch(string text) => TriggerInstanceChain.GetRegexFromExpression(Value).IsMatch(text ?? "");
    }

    public class WindowPropertyMatchRule : PropertyMatchRule
    {
        public const string Title = "Title", Class = "Class", Handle = "Handle";
    }

    /// <summary>The rules for a window: one per property given.</summary>
    public class WindowPropertySetBinding
    {
        public string Title { get; set; }
        public string Class { get; set; }
        public string Handle { get; set; }

        public WindowPropertyMatchRule[] GetMatchRules()
        {
            return new[] { (WindowPropertyMatchRule.Title, Title), (WindowPropertyMatchRule.Class, Class), (WindowPropertyMatchRule.Handle, Handle) }
                .Where(r => r.Item2 != null).Select(r => new WindowPropertyMatchRule { Name = r.Item1, Value = r.Item2 }).ToArray();
        }
    }

    /// <summary>The rules for an object inside a window.</summary>
    public class ObjectPropertySetBinding : WindowPropertySetBinding
    {
        public bool IsFilteringEnabled { get; set; } = true;
    }
}

namespace BelveNex.Accessibility
{
    using BelveNex.Accessibility.Bindings;

    [Flags]
    public enum AccessibilityEngine { Win32 = 1, MicrosoftUIAutomation = 2 }

    public interface IWindow : IDisposable
    {
        IntPtr Handle { get; }
        /// <summary>The objects below this one (and it too, with includeSelf) that match every rule;
        /// visit is called on each object looked at, and false from it ends the search.</summary>
        IEnumerable<IWindow> Find(IEnumerable<PropertyMatchRule> rules, Func<IWindow, bool> visit, bool includeSelf);
    }

    public static class Engine
    {
        public static void Initialize() { }

        /// <summary>The window, or null when there is none; only the Win32 engine is here.</summary>
        public static IWindow FromWindowHandle(AccessibilityEngine engines, IntPtr handle)
        {
            return (engines & AccessibilityEngine.Win32) != 0 && Windows.IsWindow(handle) ? new ChildWindow(handle) : null;
        }

        private class ChildWindow : IWindow
        {
            public ChildWindow(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }

            private string Property(string name)
            {
                StringBuilder text = new StringBuilder(512);
                if (name.Equals(WindowPropertyMatchRule.Title, StringComparison.OrdinalIgnoreCase)) Windows.GetWindowText(Handle, text, text.Capacity);
                else if (name.Equals(WindowPropertyMatchRule.Class, StringComparison.OrdinalIgnoreCase)) Windows.GetClassName(Handle, text, text.Capacity);
                else if (name.Equals(WindowPropertyMatchRule.Handle, StringComparison.OrdinalIgnoreCase)) text.Append(Handle.ToString());
                else return null;
                return text.ToString();
            }

            public IEnumerable<IWindow> Find(IEnumerable<PropertyMatchRule> rules, Func<IWindow, bool> visit, bool includeSelf)
            {
                Stack<IntPtr> todo = new Stack<IntPtr>();
                if (includeSelf) todo.Push(Handle);
                for (IntPtr c = Windows.FindWindowEx(Handle, IntPtr.Zero, null, null); c != IntPtr.Zero; c = Windows.FindWindowEx(Handle, c, null, null))
                    todo.Push(c);
                while (todo.Count > 0)
                {
                    ChildWindow node = new ChildWindow(todo.Pop());
                    if (!visit(node)) yield break;
                    if (rules.All(r => node.Property(r.Name) is string text && r.IsMatch(text))) yield return node;
                    if (node.Handle != Handle)
                        for (IntPtr c = Windows.FindWindowEx(node.Handle, IntPtr.Zero, null, null); c != IntPtr.Zero; c = Windows.FindWindowEx(node.Handle, c, null, null))
                            todo.Push(c);
                }
            }

            public void Dispose() { }
        }
    }
}
