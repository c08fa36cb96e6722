// Stand-in for the IntegralUI list controls (LidorSystems), a commercial library that no registry
// serves: an item with Text and Tag, and a list box that shows its items by their Text and sorts
// them with a comparer.
using System;
using System.Collections;

namespace LidorSystems.IntegralUI
{
    public class ListBoxItem
    {
        public string Text { get; set; }
        public object Tag { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}

namespace LidorSystems.IntegralUI.Lists
{
    public class ListBox : System.Windows.Forms.ListBox
    {
        public IComparer ItemComparer { get; set; }

        /// <summary>
        /// Puts the items in the order of ItemComparer and shows their Text anew; the selection
        /// stays on the same item.
        /// </summary>
        public void SortItems()
        {
            object selected = SelectedItem;
            object[] items = new object[Items.Count];
            Items.CopyTo(items, 0);
            Array.Sort(items, ItemComparer);
            BeginUpdate();
            Items.Clear();
            Items.AddRange(items);
            SelectedItem = selected;
            EndUpdate();
        }
    }
}
