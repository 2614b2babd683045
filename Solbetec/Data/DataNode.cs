/*
 * Models a named tree node that holds child nodes keyed by their relative name (rDN) and a list of
 * DataAttribute entries. Each node tracks a change state and keeps its original names next to its
 * current ones, so both its current and its original full name can be built. A DataProvider,
 * inherited from the parent when a node is attached, supplies the separator and whether the high
 * part of a name is written on the right. Renames, deletions and attachments keep the parent's
 * childs dictionary keyed by each child's current rDN. Two static fields, shared by every node,
 * record the last name lookup that failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Solbetec.Data
{
    public class DataNode : ICloneable
    {
        /// <summary>
        /// Written by every failed getEntryByName call on any node, so the fields hold only the
        /// most recent miss.
        /// </summary>
        public static string lastNullAccessFDN = "";
        public static string lastNullAccessName = "";
        public override string ToString()
        {
            return getFdn();
        }

        public enum State { _UNMODIFIED, _MODIFIED, _NEW, _DELETE, _TEMP }

        /// <summary>
        /// Keyed by each child's current rDN; the constructors, setParent and rename keep that key
        /// in step with _rDN.
        /// </summary>
        public Dictionary<string, DataNode> childs;
        /// <summary>
        /// Stays null until the first child in state _DELETE passes through deleteChild.
        /// </summary>
        public List<DataNode> deleteChilds;

        public List<DataAttribute> entries;

        public bool subChildsFetched;

        public DataNode parent;
        /// <summary>
        /// Null for nodes built with a base name and no provider until they are attached; getFdn
        /// and getOldFdn need it to be set.
        /// </summary>
        public DataProvider dp;
        public State state;
        public uint flags;


        /// <summary>
        /// The base names are used only while the node has no parent; with a parent, full names are
        /// built from the parent chain instead.
        /// </summary>
        private string _baseDN;
        public string _rDN;
        private string _old_baseDN;
        public string _old_rDN;


        /// <summary>
        /// Constructor for a DataNode without parent.
        /// </summary>
        /// <param name="baseDN">starting dn-name, e.g. 'HKEY_LOCAL_MACHINE'</param>
        /// <param name="rDN">rightmost relative dn name</param>
        public DataNode(string baseDN, string rDN) : this(baseDN, rDN, 0) { }
        /// <summary>
        /// The current and old names start out equal and the state is _UNMODIFIED, so a new root
        /// reports no change.
        /// </summary>
        public DataNode(string baseDN, string rDN, uint flags)
        {
            this.flags = flags;
            _baseDN = baseDN;
            _old_baseDN = baseDN;
            _rDN = rDN;
            _old_rDN = rDN;
            childs = new Dictionary<string, DataNode>();
            entries = new List<DataAttribute>();
            parent = null;
            dp = null;
            state = State._UNMODIFIED;
        }

        /// <summary>
        /// builds DataNode from given FDN name
        /// </summary>
        /// <param name="fullDN">FDN syntax</param>
        /// <param name="dp">dp is needed for split seperator char</param>
        public DataNode(string fullDN, DataProvider dp)
            : this(fullDN, "")
        {
            // Splits on each character of the separator. For three parts p0, p1, p2: with the high
            // part on the right, the rDN is p0 and the base is p1 and p2 rejoined; otherwise the
            // rDN is p2 and the base is p0 and p1 rejoined. A single part becomes the rDN with an
            // empty base.
            this.dp = dp;
            string[] sa = fullDN.Split(dp.dnSeperator.ToCharArray());
            string _baseDN = "";

            if (dp.dnHighPartRight)
            {
                _rDN = sa[0];

                for (int i = 1; i < sa.Length; i++)
                {
                    if (_baseDN.Length > 0)
                    {
                        _baseDN += dp.dnSeperator + sa[i];
                    }
                    else
                    {
                        _baseDN = sa[i];
                    }
                }
            }
            else
            {

                _rDN = sa[sa.Length - 1];

                for (int i = 0; i < sa.Length - 1; i++)
                {
                    if (_baseDN.Length > 0)
                    {
                        _baseDN += dp.dnSeperator + sa[i];
                    }
                    else
                    {
                        _baseDN = sa[i];
                    }
                }
            }
            this._baseDN = _baseDN;
            this._old_baseDN = _baseDN;
            this._old_rDN = _rDN;

        }

        public DataNode(string rDN, DataNode parent) : this(parent, rDN) { }


        /// <summary>
        /// Constructor for a DataNode below a parent node.
        /// </summary>
        /// <param name="parent">containing node; the new node is added to its childs</param>
        /// <param name="rDN">relative dn name</param>
        /// <param name="flags">node flags</param>
        public DataNode(DataNode parent, string rDN, uint flags)
            : this((string)null, rDN)
        {
            // Adding to parent.childs throws ArgumentException when a sibling already uses rDN;
            // the provider is copied from the parent so full names can be built.
            this.parent = parent;
            this.flags = flags;

            if (parent != null)
            {
                this.dp = parent.dp;
                parent.childs.Add(rDN, this);
            }
        }

        public DataNode(DataNode parent, string rDN) : this(parent, rDN, 0) { }


        public void setParent(DataNode parentDN)
        {
            // Registers the node under its current rDN; a sibling with the same name makes the
            // dictionary Add throw.
            dp = parentDN.dp;
            parent = parentDN;
            parentDN.childs.Add(_rDN, this);
        }

        public void unlinkFromParent()
        {
            // The parent's current and old full names are copied into the base names before the
            // link is cut, so the detached node still reports the same full names.
            _baseDN = parent.getFdn();
            _old_baseDN = parent.getOldFdn();

            parent.childs.Remove(_rDN);
            parent = null;
        }


        /// <summary>
        /// Walks up the parent chain to the topmost node; MultiConfigDataAttribute uses this to
        /// tell which profile tree an attribute belongs to.
        /// </summary>
        public string getRootRDN()
        {
            if (parent != null)
            {
                return parent.getRootRDN();
            }
            return _rDN;
        }


        /// <summary>
        /// Joins a base name and an rDN in the provider's order: with the high part on the right
        /// the rDN comes first, as the constructor from a full name reads it.
        /// </summary>
        private string joinFdn(string baseDN, string rDN)
        {
            return dp.dnHighPartRight ? rDN + dp.dnSeperator + baseDN : baseDN + dp.dnSeperator + rDN;
        }

        /// <summary>
        /// Recurses to the root, which contributes its own base name. A root whose base is null or
        /// empty still gets a separator, so its full name starts or ends with the separator.
        /// </summary>
        public string getFdn()
        {
            if (parent != null)
            {
                return joinFdn(parent.getFdn(), _rDN);
            }
            return joinFdn(_baseDN, _rDN);
        }

        public void move(DataNode newParent)
        {
            throw new NotImplementedException("move among different parents not supported yet.");
        }

        public void rename(string newRDN)
        {
            if (_rDN.Equals(newRDN)) { return; }
            // A name that a sibling already uses is refused before anything changes.
            if (parent != null && parent.childs.ContainsKey(newRDN)) { throw new ArgumentException("A sibling is already named " + newRDN + ". DN: " + getFdn()); }
            string _oldRDN = this._rDN;
            _rDN = newRDN;
            // Any state other than _NEW, including _TEMP and _DELETE, becomes _MODIFIED and keeps
            // the old rDN for getOldFdn; a _NEW node keeps its old and current rDN equal.
            if (state != State._NEW)
            {
                state = State._MODIFIED;
            }
            else
            {
                _old_rDN = _rDN;
            }

            // The child has to be re-keyed, because the parent's dictionary is keyed by rDN;
            // removing before adding avoids a clash with the old key.
            if (parent != null)
            {
                parent.childs.Remove(_oldRDN);
                parent.childs.Add(_rDN, this);
            }
        }

        /// <summary>
        /// A _NEW node turns _TEMP and a _TEMP node stays _TEMP; both are simply removed from the
        /// parent. Any other node becomes _DELETE and is handed to the parent's deleteChild. Child
        /// nodes and entries are not touched.
        /// </summary>
        public void delete()
        {
            if (state == State._NEW)
            {
                state = State._TEMP;
                if (parent != null)
                {
                    parent.childs.Remove(_rDN);
                }
            }
            else if (state == State._TEMP)
            {
                if (parent != null)
                {
                    parent.childs.Remove(_rDN);
                }
            }
            else
            {
                state = State._DELETE;
                if (parent != null)
                {
                    parent.deleteChild(this);
                }
            }

        }


        /// <summary>
        /// For a child not yet in state _DELETE this goes through child.delete(). For example, an
        /// _UNMODIFIED child becomes _DELETE there and comes back to this method, then takes the
        /// first branch and moves from childs to deleteChilds.
        /// </summary>
        public void deleteChild(DataNode child)
        {
            if (child.state == State._DELETE)
            {
                childs.Remove(child.getRdn());
                if (deleteChilds == null)
                {
                    deleteChilds = new List<DataNode>();

                }
                deleteChilds.Add(child);
            }
            else
            {
                child.delete();
            }
        }


        /// <summary>
        /// Uses the old rDN at every level, so a renamed ancestor still contributes its original
        /// name.
        /// </summary>
        public string getOldFdn()
        {
            if (parent != null) { return joinFdn(parent.getOldFdn(), _old_rDN); }
            return joinFdn(_old_baseDN, _old_rDN);
        }

        public string getRdn()
        {
            return _rDN;
        }
        public string getOldRdn()
        {
            return _old_rDN;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares the childs dictionary, the
        /// entries list and the parent with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }


        /// <summary>
        /// Returns the same instance so callers can chain the call; it does not check for an
        /// existing entry with the same name.
        /// </summary>
        public DataAttribute addEntry(DataAttribute da)
        {
            if (da.containingDataNode == null)
            {
                da.containingDataNode = this;
            }
            entries.Add(da);
            return da;
        }
        /// <summary>
        /// Exact, case-sensitive matches in list order; returns an empty array when nothing matches
        /// and does not touch the static miss fields.
        /// </summary>
        public DataAttribute[] getEntriesByName(string name)
        {
            List<DataAttribute> result = new List<DataAttribute>();
            foreach (DataAttribute da in entries)
            {
                if (da.name == name) { result.Add(da); }
            }
            return result.ToArray();
        }

        /// <summary>
        /// !!!CAUTION: DataAttributes in DataSubNodes could have the same name as DataAttributes in
        /// DataRootNodes
        /// </summary>
        /// <param name="name">Name of the DataAttribute</param>
        /// <returns>The requested DataAttribute or Null if it does not exist.</returns>
        public DataAttribute getEntryByName(string name)
        {
            // Returns the first entry with that exact name; later duplicates are never returned.
            foreach (DataAttribute da in this.entries)
            {
                if (da.name == name) { return da; }
            }
            lastNullAccessFDN = getFdn();
            lastNullAccessName = name;
            return null;
        }
        public DataAttribute getEntryByName(string name, bool ignoreCase)
        {
            if (!ignoreCase) { return getEntryByName(name); }
            {
                // string.Compare with ignoreCase true does a culture-sensitive comparison; the
                // first match in list order wins.
                foreach (DataAttribute da in this.entries)
                {
                    if (string.Compare(da.name, name, true) == 0) { return da; }
                }
            }
            lastNullAccessFDN = getFdn();
            lastNullAccessName = name;
            return null;
        }

        internal bool tryGetEntryByName(string name, out IDataAttribute da)
        {
            // Any exception during the lookup, including one from building the full name for the
            // miss record, yields false with a null result.
            try
            {
                da = getEntryByName(name);
                if (da == null) { return false; }
                return true;
            }
            catch 
            {
                da = null;
                return false;
            }
        }

        internal bool tryGetEntryByName(string name, out DataAttribute da)
        {
            try
            {
                da = getEntryByName(name);
                if (da == null) { return false; }
                return true;
            }
            catch
            {
                da = null;
                return false;
            }
        }
        
    }
}
