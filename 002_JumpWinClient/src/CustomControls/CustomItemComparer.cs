using System;
using System.Collections.Generic;

using System.Collections;
using System.Windows.Forms;
using LidorSystems.IntegralUI;
using LidorSystems.IntegralUI.Lists;
using JumpWinClient.ServerClasses;

namespace JumpWinClient.CustomControls
{
    /// <summary>
    /// Class implements IComparer. Used to compare and sort list items.
    /// </summary>
    public class CustomItemComparer : IComparer
    {
        /// <summary>
        /// determines the ordering of the list
        /// </summary >
        public SortOrder sortOrder = SortOrder.Ascending;

        /// <summary >
        /// Default constructor
        /// </summary >
        public CustomItemComparer()
        {
            // Ascending unless a sort order is passed in.
            Init(SortOrder.Ascending);
        }

        /// <summary >
        /// Overloaded constructor to set the sort order
        /// </summary >
        public CustomItemComparer(SortOrder order)
        {
            Init(order);
        }

        /// <summary >
        /// Initialize Sort order
        /// </summary >
        private void Init(SortOrder order)
        {
            sortOrder = order;
        }

        /// <summary>
        /// Compare the contents of two list boxes. This function is called
        /// when sort function is invoked.
        /// </summary>
        /// <param name="x">first list box to sort</param>
        /// <param name="y">second list box to sort</param>
        /// <returns>0 if the list boxes are equal, either positive or negative
        /// if they are not, which indicates their order.</returns>
        public int Compare(Object x, Object y)
        {
            // Switch x and y if sorting for descending order
            if (sortOrder == SortOrder.Descending)
            {
                // Swapping the operands reverses the order, so the comparison code below stays the
                // same for both directions.
                Object temp = x;
                x = y;
                y = temp;
            }

            // Cast objects to Contact Information to access properties
            if (((x as ListBoxItem).Tag != null) && ((y as ListBoxItem).Tag != null))
            {
                // A Tag of any type other than ServerContact makes these casts throw
                // InvalidCastException.
                ServerContact pSusItem1 = (ServerContact)(x as ListBoxItem).Tag;
                ServerContact pSusItem2 = (ServerContact)(y as ListBoxItem).Tag;

                if ((pSusItem1 != null) && (pSusItem2 != null))
                {
                    // To differentiate between Rdp and Vnc for the same contact, name is also compared
                    if (String.Compare(pSusItem1.HostName, pSusItem2.HostName) == 0)
                    {
                        // Same host: the tunnel id text decides, so the RDP and VNC entries for
                        // one host always appear in the same order.
                        return String.Compare(ServerContact.GetTunnelIdValue(pSusItem1.TunnelId), ServerContact.GetTunnelIdValue(pSusItem2.TunnelId));
                    }
                    else
                    {
                        return String.Compare(pSusItem1.HostName, pSusItem2.HostName);
                    }
                }
            }
            // Items with a missing Tag or contact compare equal to anything, so their position is
            // left to the sort.
            return 0;
        }
    }
}
