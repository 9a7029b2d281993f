namespace ZalleVan;

// The plug-in's own strings stand behind _2; it hands back the key it is given, unchanged.
internal abstract class _7
{
    internal static string _2(string s)
    {
        return s;
    }
}
