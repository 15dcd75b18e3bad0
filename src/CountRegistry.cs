/*
 * Keeps one static map from string keys to integer counts, shared by all code that uses it.
 */
using System.Collections.Generic;

internal class CountRegistry {
    /// <summary>
    /// Starts as null because it has no initializer, so it must be assigned before use.
    /// </summary>
    internal static Dictionary<string, int> Counts;
}
