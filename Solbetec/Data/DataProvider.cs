/*
 * Abstract base for data sources. Subclasses build a DataNode tree from a search base and scope,
 * and write changed nodes back through update.
 */
namespace Solbetec.Data
{
    public abstract class DataProvider
    {
        public string dnSeperator = "";
        public bool dnHighPartRight = true;

        public string getURL()
        {
            return "dummy://host.example/";
        }

        public abstract DataNode search(string searchBase, SearchScope searchScope, DataNode dnRoot);
        public abstract void update(DataNode dn, bool recursive);

        public enum SearchScope
        {
            Base = 1,
            OneLevel = 2,
            /// <summary>
            /// The registry source reads the children and then each child's children.
            /// </summary>
            TwoLevel = 3,
            SubTree = 4
        }
    }
}
