using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Solbetec.Data
{
    /// <summary>
    /// Node paths start with a hive prefix such as "HKLM\"; the first five characters are cut off
    /// before a key is opened relative to rk.
    /// </summary>
    public class DataProviderRegistry : DataProvider
    {
        RegistryKey rk;
        /// <summary>
        /// "." means the local machine; any other value opens the hive on that host.
        /// </summary>
        private string host = ".";

        public DataProviderRegistry()
        {
            host = ".";
            dnSeperator = @"\";
            dnHighPartRight = false;
        }

        public DataProviderRegistry(string host)
        {
            this.host = host;
            dnSeperator = @"\";
            dnHighPartRight = false;
        }
        
        /// <summary>
        /// Opens the hive that a path names, on this machine or on host: any path not starting
        /// with "HKLM" maps to the CurrentUser hive.
        /// </summary>
        private RegistryKey openBaseKey(string fdn)
        {
            RegistryHive rh = fdn.StartsWith("HKLM") ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            return host == "." ? RegistryKey.OpenBaseKey(rh, RegistryView.Default) : RegistryKey.OpenRemoteBaseKey(rh, host);
        }

        public override DataNode search(string searchBase, SearchScope searchScope, DataNode dnRoot)
        {
            // In both hives the prefix is cut off: "HKLM\Software" or "HKCU\Software" becomes
            // "Software".
            string hackToRemoveFirstChars = searchBase.Substring(5);
            // rk is kept in a field and every update method resolves its paths against it; update
            // sets it again from the node's own path, so a later search in the other hive does not
            // redirect the writes.
            rk = openBaseKey(searchBase);
            RegistryKey rk_root = rk.OpenSubKey(hackToRemoveFirstChars);
            object value;
            // Root values are loaded only on the first call. Recursive calls pass a node whose
            // values the parent's loop has already filled.
            if (dnRoot == null)
            {
                dnRoot = new DataNode(searchBase, this);
                dnRoot.dp = this;
                foreach (string k in rk_root.GetValueNames())
                {
                    // A zero-length value name is the key's default value, and it is skipped.
                    if (k.Length > 0)
                    {
                        value = rk_root.GetValue(k);
                        DataAttribute da = new DataAttribute(dnRoot, k, value, DataAttribute.State._UNMODIFIED);
                        dnRoot.entries.Add(da);
                    }
                }
                dnRoot.subChildsFetched = true;
            }
            // Children are rebuilt on every search, so earlier child nodes and their pending
            // states are dropped.
            dnRoot.childs = new Dictionary<string, DataNode>();
            RegistryKey rk_child;

            foreach (string k in rk_root.GetSubKeyNames())
            {
                // Any exception while reading a subkey is swallowed, and the loop moves on to the
                // next subkey.
                try
                {
                    rk_child = rk_root.OpenSubKey(k);
                        
                    DataNode dn = new DataNode(k, dnRoot);
                    dn.entries = new List<DataAttribute>();

                    // erstmal auf false setzen, da keinesfalls bekannt ist, ob alle subChilds eingelesen wurden
                    dn.subChildsFetched = false;

                    foreach (string v in rk_child.GetValueNames())
                    {
                        if (v.Length > 0)
                        {
                            value = rk_child.GetValue(v);
                            DataAttribute da = new DataAttribute(dn, v, value, DataAttribute.State._UNMODIFIED);
                            dn.entries.Add(da);
                        }
                    }
                    rk_child.Close();

                    // TwoLevel goes one more level down as OneLevel, and SubTree recurses with its
                    // own scope. Base and OneLevel both stop after the direct children and their
                    // values.
                    if (searchScope == SearchScope.TwoLevel)
                    {
                        search(dn.getFdn(), SearchScope.OneLevel, dn);
                    }
                    if (searchScope == SearchScope.SubTree)
                    {
                        search(dn.getFdn(), searchScope, dn);
                    }
                }
                catch
                {
                }
            }
            rk_root.Close();
            return dnRoot;
        }


        /// <summary>
        /// Moves a key by copying its whole tree to the new path and then deleting the old tree.
        /// Registry names ignore case, so for a case-only rename CreateSubKey would open the same
        /// key, and the delete would then remove it.
        /// </summary>
        private void moveRK(string oldFdn, string newFdn)
        {
            if (oldFdn.ToLower() == newFdn.ToLower())
            {
                // if the Fdns do not differ in case sensitive manner, the key will be deleted
                // in the quest to create and recursive copy a key with the new FDN
                return;
            }
            RegistryKey rkSource = rk.OpenSubKey(oldFdn.Substring(5), true);
            RegistryKey rkDestination = rk.CreateSubKey(newFdn.Substring(5));

            recurseCopyKeys(rkSource, rkDestination);

            rkDestination.Close();
            rkSource.Close();
            // The old tree is deleted only after both handles are closed.
            rk.DeleteSubKeyTree(oldFdn.Substring(5));
        }

        /// <summary>
        /// Depth-first: the values are copied first, unexpanded and with their kind, then each
        /// subkey is created writable, filled and closed.
        /// </summary>
        private void recurseCopyKeys(RegistryKey rkSource, RegistryKey rkDestination)
        {
            foreach (string v in rkSource.GetValueNames())
            {
                rkDestination.SetValue(v, rkSource.GetValue(v, null, RegistryValueOptions.DoNotExpandEnvironmentNames), rkSource.GetValueKind(v));
            }
            foreach (string sK in rkSource.GetSubKeyNames())
            {
                RegistryKey rkSourceChild = rkSource.OpenSubKey(sK);
                RegistryKey rkDestinationChild = rkDestination.CreateSubKey(sK);
                recurseCopyKeys(rkSourceChild, rkDestinationChild);
                rkDestinationChild.Close();
                rkSourceChild.Close();
            }
        }

        private void updateDump(DataNode dn, bool recursive)
        {
            if (dn.entries != null)
            {
                foreach (DataAttribute da in dn.entries)
                {
                }
            }

            if (recursive)
            {
                if (dn.childs != null)
                {
                    foreach (DataNode dnN in dn.childs.Values)
                    {
                        updateDump(dnN, true);
                    }
                }
            }
        }
                
        /// <summary>
        /// A node marked _DELETE is removed with its whole tree by its old path. Single value
        /// deletions use the current path.
        /// </summary>
        private void updateDelete(DataNode dn, bool recursive)
        {
            if (dn.state == DataNode.State._DELETE)
            {
                // we simply delete the whole node (no further analysis)
                try
                {
                    rk.DeleteSubKeyTree(dn.getOldFdn().Substring(5));
                }
                catch(Exception e)
                {
                    throw new Exception(e.Message + " DN: " + dn.getFdn(),e);
                }
                return;
            }

            if (dn.entries != null)
            {
                List<DataAttribute> deleteEntries = new List<DataAttribute>();
                foreach (DataAttribute da in dn.entries)
                {
                    if (da.state == DataAttribute.State._DELETE)
                    {
                        RegistryKey rkWrite = rk.OpenSubKey(dn.getFdn().Substring(5), true);
                        rkWrite.DeleteValue(da.name);
                        deleteEntries.Add(da);
                        rkWrite.Close();
                    }
                }
                // Entries are removed after the loop because the list cannot change while it is
                // being enumerated.
                foreach (DataAttribute da in deleteEntries)
                {
                    dn.entries.Remove(da);
                }
            }

            if (recursive)
            {
                if (dn.deleteChilds != null)
                {
                    foreach (DataNode dnD in dn.deleteChilds)
                    {
                        updateDelete(dnD, true);
                    }
                    // deleteChilds holds nodes that are already detached from childs; once they
                    // are gone from the registry, the list is emptied.
                    dn.deleteChilds.Clear();
                }
                if (dn.childs != null)
                {
                    foreach (DataNode dnN in dn.childs.Values)
                    {
                        updateDelete(dnN, true);
                    }
                    // Same two-pass removal, because the dictionary cannot change during
                    // enumeration.
                    List<string> deleteChilds = new List<string>();
                    foreach (string rDN in dn.childs.Keys)
                    {
                        if (dn.childs[rDN].state == DataNode.State._DELETE)
                        {
                            deleteChilds.Add(rDN);
                        }
                    }
                    foreach (string rDN in deleteChilds)
                    {
                        dn.childs.Remove(rDN);
                    }
                }
            }
        }

        private void updateModified(DataNode dn, bool recursive)
        {
            // If a key already exists at the new path and the names differ in case only, it is the
            // key itself. Example "Foo" to "foo": the first pass moves the key to "___<random>___",
            // records that as the old name and keeps the node _MODIFIED. The second pass then moves
            // it to "foo". A rename onto another existing key throws and leaves both keys as they are.
            if (dn.state == DataNode.State._MODIFIED)
            {
                RegistryKey check = rk.OpenSubKey(dn.getFdn().Substring(5));
                if (check != null)
                {
                    check.Close();
                    if (dn._rDN.ToLower() != dn._old_rDN.ToLower())
                    {
                        throw new Exception("A key with the new name already exists. DN: " + dn.getFdn());
                    }
                    // case sensitive difference only, must be swapped manually
                    Random R = new Random();
                    string rDnT = dn._rDN;
                    string tmpRDn = "___" + R.Next().ToString() + "___";
                    dn._rDN = tmpRDn;
                    // Draws new random names until no key exists at the temporary path.
                    while ((check = rk.OpenSubKey(dn.getFdn().Substring(5))) != null)
                    {
                        check.Close();
                        // assume tmpRDn to be in use - try another one
                        tmpRDn = "___" + R.Next().ToString() + "___";
                        dn._rDN = tmpRDn;
                    }
                    moveRK(dn.getOldFdn(), dn.getFdn());
                    dn._old_rDN = tmpRDn;
                    dn._rDN = rDnT;
                    dn.state = DataNode.State._MODIFIED;
                }
                else
                {
                    moveRK(dn.getOldFdn(), dn.getFdn());
                    dn._old_rDN = dn._rDN;
                    dn.state = DataNode.State._UNMODIFIED;
                }
            }

            if (dn.entries != null)
            {
                foreach (DataAttribute da in dn.entries)
                {
                    if (da.state == DataAttribute.State._MODIFIED)
                    {
                        // Values are written through the old path. After a finished rename that
                        // path equals the new one, because _old_rDN was updated.
                        RegistryKey rkWrite = rk.OpenSubKey(dn.getOldFdn().Substring(5), true);
                        rkWrite.SetValue(da.name, da.value);
                        da.oldValue = da.value;
                        da.state = DataAttribute.State._UNMODIFIED;
                        rkWrite.Close();
                    }
                }
            }

            if (recursive)
            {
                if (dn.childs != null)
                {
                    foreach (DataNode dnN in dn.childs.Values)
                    {
                        updateModified(dnN, true);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the given DataNode has children with state NEW or TEMP subtree containing NEW or TEMP data
        /// </summary>
        private bool hasDataNodeSetChildren(DataNode dn)
        {
            // Also promotes a TEMP node to NEW once it proves to hold a NEW value or a NEW
            // descendant, so that updateAdd creates its key.
            foreach (DataAttribute da in dn.entries)
            {
                if (da.state == DataAttribute.State._NEW)
                {
                    if (dn.state == DataNode.State._TEMP)
                    {
                        dn.state = DataNode.State._NEW;
                    }
                    return true;
                }
            }
            foreach (DataNode child in dn.childs.Values)
            {
                if (child.state == DataNode.State._NEW)
                {
                    return true;
                }
                if (child.state == DataNode.State._TEMP)
                {
                    if (hasDataNodeSetChildren(child))
                    {
                        child.state = DataNode.State._NEW;
                        return true;
                    }
                }
            }
            return false;
        }

        private void updateAdd(DataNode dn, bool recursive)
        {
            // NEW keys are created before their values are written below. TEMP keys are created
            // only when something new lies beneath them, so empty placeholders never reach the
            // registry.
            if (dn.state == DataNode.State._NEW)
            {
                RegistryKey rkSub = rk.CreateSubKey(dn.getFdn().Substring(5));
                dn.state = DataNode.State._UNMODIFIED;
                dn._old_rDN = dn._rDN;
                rkSub.Close();
            }
            else if (dn.state == DataNode.State._TEMP)
            {
                if (hasDataNodeSetChildren(dn))
                {
                    RegistryKey rkSub = rk.CreateSubKey(dn.getFdn().Substring(5));
                    dn.state = DataNode.State._UNMODIFIED;
                    dn._old_rDN = dn._rDN;
                    rkSub.Close();
                }
            }
            if (dn.entries != null)
            {
                foreach (DataAttribute da in dn.entries)
                {
                    if (da.state == DataAttribute.State._NEW)
                    {
                        RegistryKey rk_sub = rk.OpenSubKey(dn.getFdn().Substring(5), true);
                        rk_sub.SetValue(da.name, da.value);
                        da.state = DataAttribute.State._UNMODIFIED;
                        da.oldValue = da.value;
                        rk_sub.Close();
                    }
                }
            }

            if (recursive)
            {
                if (dn.childs != null)
                {
                    foreach (DataNode dnN in dn.childs.Values)
                    {
                        updateAdd(dnN, true);
                    }
                }
            }
        }

        public override void update(DataNode dn, bool recursive)
        {
            // Deletions run first, then renames and edits, then additions. updateModified runs
            // twice so that a case-only rename can go through its temporary name and on to the
            // final one. The node's own path names the hive that its keys are resolved against.
            rk = openBaseKey(dn.getFdn());
            updateDump(dn, recursive);
            updateDelete(dn, recursive);
            updateModified(dn, recursive);
            updateModified(dn, recursive);
            updateAdd(dn, recursive);
        }
    }
}
