/*
 * Holds one shared constant: the attribute name "parentconfig", used for name lookups.
 */
namespace Solbetec.Data
{
    public static class Data
    {
        public const string ParentConfigDataAttributeName = "parentconfig";

    }
}
