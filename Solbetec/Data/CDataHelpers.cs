/*
 * Fills a configuration tree with defaults from a hardcoded template tree, and assembles
 * per-profile attribute chains for layered lookups. ConfigAssignDefaultValues walks both trees
 * together, one level at a time. At each level it matches attributes by name and then child nodes
 * by key, falling back to a case-insensitive match that is re-spelled to the template's spelling.
 * It adds whatever is missing and recurses into the matched or created child. GetSubDataNode
 * resolves separator-delimited paths, and CreateMultiConfigDataAttributeFromConfigs uses it to
 * collect one attribute per active profile into a MultiConfigDataAttribute. The remaining helpers
 * parse text and compare attribute values.
 */
using System;
using System.Collections.Generic;

namespace Solbetec.Data
{
    public class CDataHelpers
    {
        /// <summary>
        /// Bits tested against DataAttribute.Flags and DataNode.flags; in the wildcard-aware
        /// overload, either bit being set stops a missing default from being created.
        /// </summary>
        [Flags]
        public enum ConfigFlags : uint
        {
            Hidden = 0x0001,
            NoDefaultValue = 0x0002
        }
        /// <summary>
        /// Merges the template node dnHardcodedConfiguration into dnRootProfile, attributes first
        /// and then child nodes, recursing for each child that is matched or created; with
        /// withWildcards a template child key ending in "*" is applied to every existing child
        /// whose key starts with the rest of that key.
        /// </summary>
        public static void ConfigAssignDefaultValues(DataNode dnRootProfile, DataNode dnHardcodedConfiguration, bool withWildcards)
        {
            foreach (DataAttribute da in dnHardcodedConfiguration.entries)
            {
                bool hasName = false;
                // hasName is also true for a match that differs only in case; nameCaseMatches is
                // false then.
                bool nameCaseMatches = true;
                DataAttribute _da = null;
                // The first entry equal by exact name or by lower-cased name wins, so a case
                // variant that comes before an exact match in the list is the one chosen.
                foreach (DataAttribute _da0 in dnRootProfile.entries)
                {
                    if (_da0.name == da.name)
                    {
                        hasName = true;
                        _da = _da0;
                        break;
                    }
                    else
                        if (_da0.name.ToLower().Equals(da.name.ToLower()))
                    {
                        hasName = true;
                        nameCaseMatches = false;
                        _da = _da0;
                        break;
                    }
                }
                if (!hasName)
                {
                    // On uint, "<= 0" holds only for 0, so a default is added only when neither
                    // the NoDefaultValue nor the Hidden bit is set.
                    if ((da.Flags & (uint)ConfigFlags.NoDefaultValue) <= 0 && (da.Flags & (uint)ConfigFlags.Hidden) <= 0)
                    {
                        dnRootProfile.entries.Add(new DataAttribute(dnRootProfile, da.name, da.value, DataAttribute.State._NEW));
                    }
                }
                else if (hasName)
                {
                    // An existing value must have exactly the template value's runtime type; for
                    // example an int in the template against a string in the profile throws, and
                    // the message names the profile attribute's full path.
                    if (da.value.GetType() != _da.value.GetType())
                    {
                        throw new Exception("ValueType Mismatch! " + Environment.NewLine + _da.containingDataNode.getFdn() + "\\" + _da.name +
                                 Environment.NewLine + da.value.GetType().ToString() + " expected.");
                    }                 
                }
                // A case-only match is replaced: a new _NEW attribute takes the template's
                // spelling and the profile's value, and the old entry stays in the list marked
                // _DELETE.
                if (!nameCaseMatches)
                {
                    dnRootProfile.entries.Add(new DataAttribute(dnRootProfile, da.name, _da.value, DataAttribute.State._NEW));
                    _da.state = DataAttribute.State._DELETE;
                }
            }
            foreach (KeyValuePair<string, DataNode> kvpDN in dnHardcodedConfiguration.childs)
            {
                bool hasName = false;
                bool nameCaseMatches = true;
                KeyValuePair<string, DataNode> _kvDN = new KeyValuePair<string, DataNode>();
                DataNode dn = null;
                DataNode dnH = kvpDN.Value;
                // For example a template key "Port*" applies its defaults to existing children
                // "Port", "Port1" and "PortA", and a bare "*" applies them to every child. No node
                // is ever created for the wildcard key itself.
                if (withWildcards && kvpDN.Key.EndsWith("*"))
                {
                    string kvRDNIgnoreWC = kvpDN.Key.Substring(0,kvpDN.Key.Length-1); 

                    foreach (KeyValuePair<string, DataNode> _kvDN0 in dnRootProfile.childs)
                    {
                        if (_kvDN0.Key.StartsWith(kvRDNIgnoreWC))
                        {
                            ConfigAssignDefaultValues(_kvDN0.Value, kvpDN.Value, withWildcards);
                        }
                    }
                    continue;
                }
                if (dnRootProfile.childs.ContainsKey(kvpDN.Key))
                {
                    dn = dnRootProfile.childs[kvpDN.Key];
                    hasName = true;
                }
                else
                {
                    // The match is case-insensitive, and the rename happens only after the loop
                    // has exited, because rename removes and re-adds keys in this same dictionary,
                    // and that would break the running enumeration.
                    foreach (KeyValuePair<string, DataNode> _kvDN0 in dnRootProfile.childs)
                    {
                        if (string.Compare(kvpDN.Key, _kvDN0.Key, true) == 0)
                        {
                            hasName = true;
                            nameCaseMatches = false;
                            _kvDN = _kvDN0;
                            break;
                        }
                    }
                    if (hasName && !nameCaseMatches)
                    {
                        _kvDN.Value.rename(kvpDN.Key);
                        dn = _kvDN.Value;
                    }
                }
                if (!hasName)
                {  // Add default DataNode if NOT hidden
                    // The new node's constructor registers it in dnRootProfile.childs under the
                    // template key, so later merges find it by exact key. A Hidden or
                    // NoDefaultValue template node is not created, and its subtree is not visited.
                    if ((kvpDN.Value.flags & (uint)ConfigFlags.NoDefaultValue) <= 0 && (kvpDN.Value.flags & (uint)ConfigFlags.Hidden) <= 0)
                    {
                        DataNode _dn = new DataNode(dnRootProfile, kvpDN.Key);
                        _dn.state = DataNode.State._NEW;
                        dn = _dn;
                    }
                }
                // dn stays null only for a missing node whose flags stopped its creation; every
                // other case descends with the template child dnH.
                if (dn != null)
                {
                    ConfigAssignDefaultValues(dn, dnH, withWildcards);
                }

            }
        }
        /// <summary>
        /// Same merge as the wildcard-aware overload, but without wildcard keys and without the
        /// flag checks, so every missing attribute and child node gets its default, including ones
        /// marked Hidden.
        /// </summary>
        public static void ConfigAssignDefaultValues(DataNode dnRootProfile, DataNode dnHardcodedConfiguration)
        {
            foreach (DataAttribute da in dnHardcodedConfiguration.entries)
            {
                bool hasName = false;
                bool nameCaseMatches = true;
                DataAttribute _da = null;
                foreach (DataAttribute _da0 in dnRootProfile.entries)
                {
                    if (_da0.name == da.name)
                    {
                        hasName = true;
                        _da = _da0;
                        break;
                    }
                    else
                        if (_da0.name.ToLower().Equals(da.name.ToLower()))
                    {
                        hasName = true;
                        nameCaseMatches = false;
                        _da = _da0;
                        break;
                    }
                }
                if (!hasName)
                {
                    dnRootProfile.entries.Add(new DataAttribute(dnRootProfile, da.name, da.value, DataAttribute.State._NEW));
                }
                else if (hasName)
                {
                    if (da.value.GetType() != _da.value.GetType())
                    {
                        throw new Exception("ValueType Mismatch! " + Environment.NewLine + _da.containingDataNode.getFdn() + "\\" + _da.name +
                                 Environment.NewLine + da.value.GetType().ToString() + " expected.");
                    }
                }
                if (!nameCaseMatches)
                {
                    dnRootProfile.entries.Add(new DataAttribute(dnRootProfile, da.name, _da.value, DataAttribute.State._NEW));
                    _da.state = DataAttribute.State._DELETE;
                }
            }
            foreach (KeyValuePair<string, DataNode> kvpDN in dnHardcodedConfiguration.childs)
            {
                bool hasName = false;
                bool nameCaseMatches = true;
                KeyValuePair<string, DataNode> _kvDN = new KeyValuePair<string, DataNode>();

                if (dnRootProfile.childs.ContainsKey(kvpDN.Key))
                {
                    hasName = true;
                }
                else
                {
                    foreach (KeyValuePair<string, DataNode> _kvDN0 in dnRootProfile.childs)
                    {
                        if (string.Compare(kvpDN.Key, _kvDN0.Key, true) == 0)
                        {
                            hasName = true;
                            nameCaseMatches = false;
                            _kvDN = _kvDN0;
                            break;
                        }
                    }
                    if (hasName && !nameCaseMatches)
                    {
                        _kvDN.Value.rename(kvpDN.Key);
                    }
                }
                // The constructor adds the new node to dnRootProfile.childs under kvpDN.Key, and a
                // case-only match was renamed to that key above, so the lookup on the next line
                // finds a node in all three cases.
                if (!hasName)
                {
                    DataNode _dn = new DataNode(dnRootProfile, kvpDN.Key);
                    _dn.state = DataNode.State._NEW;
                }
                ConfigAssignDefaultValues(dnRootProfile.childs[kvpDN.Key], dnHardcodedConfiguration.childs[kvpDN.Key]);

            }
        }

        /// <summary>
        /// Walks dnPath one name at a time from rootDN; the separator comes from rootDN.dp, so that
        /// must be set. Empty parts are dropped, so a leading, trailing or doubled separator is
        /// ignored, and an empty path returns rootDN itself.
        /// </summary>
        public static DataNode GetSubDataNode(DataNode rootDN, string dnPath, bool createTemporaryChildsIfNotExist)
        {
            string[] dnPathParts = dnPath.Split(new string[] { rootDN.dp.dnSeperator }, StringSplitOptions.RemoveEmptyEntries);
            DataNode dnPathPart = rootDN;
            foreach (string subPath in dnPathParts)
            {
                if (dnPathPart.childs.ContainsKey(subPath))
                {
                    dnPathPart = dnPathPart.childs[subPath];
                }
                else if (createTemporaryChildsIfNotExist)
                {
                    // The _TEMP node is attached to its parent's childs right away, so the next
                    // part of the path and any later lookup of the same path find it.
                    DataNode _dn = new DataNode(dnPathPart, subPath);
                    _dn.state = DataNode.State._TEMP;
                    dnPathPart = _dn;
                }
                else
                {
                    return null;
                }
            }
            return dnPathPart;
        }

        /// <summary>Parses hex text such as "0x00FF" to a uint.</summary>
        public static uint UintFromHex(string hex)
        {
            // Convert.ToUInt32 with base 16 accepts an optional "0x" prefix and throws
            // FormatException for non-hex text and OverflowException above 0xFFFFFFFF.
            return Convert.ToUInt32(hex, 16);
        }

        /// <summary>Parses decimal text to an int.</summary>
        public static int intFromText(string text)
        {
            // int.Parse uses the current culture and throws on null, on non-numeric text and on
            // values outside the int range.
            return int.Parse(text);
        }

        /// <summary>
        /// Ordinal element-by-element comparison; arrays of different lengths differ at once, and
        /// two null elements at the same index count as equal.
        /// </summary>
        public static bool StringArrayEqual(string[] a, string[] b)
        {
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) { return false; }
            }
            return true;
        }

        
        /// <summary>
        /// a must be non-null; a null b counts as different. Types without a branch here are
        /// compared by reference, so two equal boxed uints count as different.
        /// </summary>
        public static bool objectValuesEquals(object a, object b)
        {
            // The runtime types must be identical, so a boxed int 1 and a boxed long 1 count as
            // different.
            if (b != null && a.GetType() == b.GetType())
            {
                if (a.GetType() == typeof(int))
                {
                    return (int)a == (int)b;
                }
                
                if (a.GetType() == typeof(string))
                {
                    return (string)a == (string)b;
                }
                
                if (a.GetType() == typeof(string[]))
                {
                    return StringArrayEqual((string[])a, (string[])b);
                }
                return a == b;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Creates a MultiConfigDataAttribute supporting multiple DataNode Hierachies.
        /// </summary>
        /// <param name="dnPath">Path of the sub DataNode holding the value</param>
        /// <param name="daName">Name of the DataAttribute</param>
        /// <param name="sActiveConfigurationProfiles">';'-separated list of active profiles</param>
        /// <param name="dnRootProfile">Hardcoded default profile</param>
        /// <param name="profileDataNodes">Configuration DataNodes</param>
        /// <returns></returns>
        public static MultiConfigDataAttribute CreateMultiConfigDataAttributeFromConfigs(string dnPath, string daName, string sActiveConfigurationProfiles, DataNode dnRootProfile, Dictionary<string, DataNode> profileDataNodes)
        {
            // The chain is ordered from the default profile's attribute first to the last active
            // profile's attribute, which becomes the one that writes go to.
            LinkedList<DataAttribute> list = new LinkedList<DataAttribute>();
            DataNode dn = CDataHelpers.GetSubDataNode(dnRootProfile, dnPath, false);
            if (dn == null) { throw new Exception("SubDN doesn't exist in default config. (" + dnPath + ")"); }
            DataAttribute rootProfileDA = dn.getEntryByName(daName);
            if (rootProfileDA == null) { throw new Exception("Configuration value doesn't exist in default config. (" + dnPath + @"\" + daName + ")"); }
            list.AddFirst(rootProfileDA);
            string[] configs = sActiveConfigurationProfiles.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // isProfiles stays true until a profile is actually processed, so every leading entry
            // equal to the default profile's rDN is skipped; after that, that name would be looked
            // up in profileDataNodes like any other.
            bool isProfiles = true;
            foreach (string profile in configs)
            {
                if (isProfiles && profile == dnRootProfile.getRdn()) { continue; }
                // The indexer throws KeyNotFoundException for a profile without a node, and
                // missing path parts are created as _TEMP nodes so the profile always yields a
                // node.
                dn = CDataHelpers.GetSubDataNode(profileDataNodes[profile], dnPath, true);
                if (dn.getEntryByName(daName) != null) { list.AddLast(dn.getEntryByName(daName)); }
                else { 
                    // A missing value gets a _TEMP placeholder with a null value and the default
                    // attribute's data type; readers skip _TEMP entries until a write turns it
                    // into _NEW.
                    list.AddLast(dn.addEntry(new DataAttribute(dn, daName, null, DataAttribute.State._TEMP)));
                    list.Last.Value.dataType = list.First.Value.dataType;
                }
                isProfiles = false;
            }
            // For example "default;A;B" with a default profile named "default" gives the chain
            // default, A, B and names "B" as the modifying profile.
            return new MultiConfigDataAttribute(daName, configs[configs.Length - 1], list);
        }
    }
}
