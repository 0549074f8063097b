/*
 * Keeps an ordered list of focusable screen panels and cycles focus through them. Each entry holds
 * an id, a sort order, an availability check and a focus callback. Next and Previous move from the
 * current id with wrap-around, skip entries whose check fails, and call the chosen entry's focus
 * callback. ChainVertical separately wires a list of Selectables into looping explicit up/down
 * navigation.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace CrystalCommand.UI
{
    /// <summary>스크린 패널 초점 순서 레지스트리.</summary>
    public sealed class PanelFocusOrder
    {
        private sealed class Entry
        {
            public string Id;
            public int Order;
            public Func<bool> IsAvailable;
            public Action Focus;
        }

        private readonly List<Entry> entries = new List<Entry>();
        private string current;

        public string Current { get { return current; } }

        public void Register(string id, int order, Func<bool> isAvailable, Action focus)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Registering an existing id replaces its entry.
            Unregister(id);
            entries.Add(new Entry { Id = id, Order = order, IsAvailable = isAvailable, Focus = focus });
            // Sorted by order, with ties broken by ordinal id, so stepping order does not depend
            // on registration order.
            entries.Sort(delegate(Entry a, Entry b)
            {
                int c = a.Order.CompareTo(b.Order);
                return c != 0 ? c : string.Compare(a.Id, b.Id, StringComparison.Ordinal);
            });
        }

        public void Unregister(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Walks backward so RemoveAt does not skip entries.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (string.Equals(entries[i].Id, id, StringComparison.Ordinal))
                {
                    entries.RemoveAt(i);
                    // Losing the current entry resets stepping to start from either end.
                    if (string.Equals(current, id, StringComparison.Ordinal)) current = null;
                }
            }
        }

        public void Clear()
        {
            entries.Clear();
            current = null;
        }

        public bool Next() { return Step(1); }
        public bool Previous() { return Step(-1); }

        private bool Step(int direction)
        {
            if (entries.Count == 0) return false;
            // When current is null or unknown, idx sits one past the end in the stepping
            // direction, so Next lands on index 0 and Previous on the last entry.
            int idx = direction < 0 ? entries.Count : -1;
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Id, current, StringComparison.Ordinal)) { idx = i; break; }
            }
            // n runs up to Count, so the current entry itself is checked last and is focused again
            // if it is the only available one.
            for (int n = 1; n <= entries.Count; n++)
            {
                // The double modulo keeps negative results in range; with 3 entries, idx 0 and
                // direction -1 give ((-1 % 3) + 3) % 3 = 2.
                int pos = ((idx + direction * n) % entries.Count + entries.Count) % entries.Count;
                Entry e = entries[pos];
                bool ok = false;
                // A missing or throwing availability check counts as unavailable.
                try { ok = e.IsAvailable != null && e.IsAvailable(); } catch { ok = false; }
                if (!ok) continue;
                current = e.Id;
                // Current is already updated, so an exception from Focus is swallowed without
                // undoing the move.
                try { if (e.Focus != null) e.Focus(); } catch { }
                return true;
            }
            // No entry is available, so current stays unchanged.
            return false;
        }

        /// <summary>Selectable 목록을 위·아래로 순환 연결.</summary>
        public static void ChainVertical(IList<Selectable> items)
        {
            if (items == null) return;
            var list = new List<Selectable>();
            // Null items are dropped before linking, so they are skipped in navigation.
            for (int i = 0; i < items.Count; i++) if (items[i] != null) list.Add(items[i]);
            if (list.Count == 0) return;
            for (int k = 0; k < list.Count; k++)
            {
                // Neighbours wrap, so the first item goes up to the last and the last goes down to
                // the first; a single item links to itself.
                Selectable up = list[((k - 1) % list.Count + list.Count) % list.Count];
                Selectable down = list[(k + 1) % list.Count];
                // Navigation is a struct, so it is copied, edited and assigned back.
                var nav = list[k].navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnUp = up;
                nav.selectOnDown = down;
                list[k].navigation = nav;
            }
        }
    }
}
