using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;

internal class CountRegistry {
    internal static Dictionary<string, int> Counts;
}
