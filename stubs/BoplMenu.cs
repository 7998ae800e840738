// Stand-in for the menu mod's public API (MenuApi): sections of toggles and choices that a mod
// adds, which a host lists and presses as the menu's MODS screen would.
using System;
using System.Collections.Generic;

namespace BoplMenu
{
    public static class MenuApi
    {
        public static readonly List<Section> Sections = new List<Section>();
        public static Section AddSection(string id, string title, int order)
        {
            var s = new Section { Id = id, Title = title, Order = order };
            Sections.Add(s);
            Sections.Sort((a, b) => a.Order.CompareTo(b.Order));
            return s;
        }
    }

    public sealed class Section
    {
        public string Id, Title;
        public int Order;
        public readonly List<Entry> Entries = new List<Entry>();

        /// <summary>An on/off switch: isOn reads it, flip turns it; visible and hint may be null.</summary>
        public Entry Toggle(string label, Func<bool> isOn, Action flip, Func<bool> visible, Func<string> hint, string tooltip)
        {
            var e = new Entry { Label = label, Visible = visible, Hint = hint, Show = () => isOn() ? "On" : "Off", Press = _ => flip() };
            Entries.Add(e);
            return e;
        }

        /// <summary>A value stepped left (-1) or right (+1).</summary>
        public Entry Choice(string label, Func<string> value, Action<int> step, Func<bool> visible, Func<string> hint, string tooltip)
        {
            var e = new Entry { Label = label, Visible = visible, Hint = hint, Show = value, Press = step };
            Entries.Add(e);
            return e;
        }
    }

    public sealed class Entry
    {
        public string Label;
        public Func<bool> Visible;
        public Func<string> Hint, Show;
        public Action<int> Press;
        public override string ToString() => Label + ": " + Show() + (Hint != null ? " (" + Hint() + ")" : "");
    }
}
