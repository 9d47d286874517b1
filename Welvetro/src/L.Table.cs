/*
 * The other part of L: the translation table and the language chosen last time. The table holds
 * no translations yet, so every language shows the English text (right-to-left languages keep
 * their mirrored layout).
 */
using System.Collections.Generic;

namespace Welvetro
{
    public static partial class L
    {
        static L()
        {
            Table = new Dictionary<string, string[]>();
            Code = Load();
        }
    }
}
