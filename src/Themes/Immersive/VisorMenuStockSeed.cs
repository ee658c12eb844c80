using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SYVADEX.Themes.Immersive
{
    /* Chooses between the live value and the stock one: when the live value is
       still exactly the themed default, the stock value is used instead. */
    internal static class VisorMenuStockSeed
    {
        internal static T First<T>(T live, bool has, T stock, T themed)
        {
            return Owed(live, has, themed) ? stock : live;
        }

        internal static bool Owed<T>(T live, bool has, T themed)
        {
            // With has false the live value is always kept. Equality uses T's default comparer.
            return has && EqualityComparer<T>.Default.Equals(live, themed);
        }
    }
}
