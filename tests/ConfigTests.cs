/*
 * Tests the data layer without forms: DataProviderTextFile parsing, DataProviderRegistry reading a
 * key tree and writing back each kind of change, and DataNode naming. It also covers CDataHelpers
 * merging defaults into a profile and layering profiles. Registry tests work under a new
 * GUID-named key below HKLM\Software\SolbetecTests, so runs do not meet each other's keys.
 * Profile, Child and HardcodedDefaults build in-memory trees for the merge and layering tests,
 * which never call update. Sorted gives name lists a fixed order for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Solbetec.Data;
using Xunit;

public class ConfigTests
{
    static DataNode ParseConfig(params string[] lines)
    {
        // The file is deleted whether parsing returns or throws.
        string file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        try
        {
            // The root node is named "config" whatever the file is called.
            return new DataProviderTextFile(file).search("config", DataProvider.SearchScope.SubTree, null);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void TextFileLoadsValuesAndNestedSections()
    {
        // Comment, empty and blank lines are skipped, and a repeated name collects its values into
        // a string array in file order. [Sub] opens a child section and [\Sub] closes it, so
        // "after" lands in the root again.
        DataNode root = ParseConfig(
            "# comment",
            "",
            "name=first",
            "   ",
            "name=second",
            "name=third",
            "path=a=b",
            "[Sub]",
            "key=1",
            "[Inner]",
            "deep=yes",
            "[\\Inner]",
            "[\\Sub]",
            "after=2");

        Assert.Equal(new[] { "first", "second", "third" }, root.getEntryByName("name").value);
        Assert.Equal("a=b", root.getEntryByName("path").value);
        Assert.Equal("2", root.getEntryByName("after").value);
        // name, path and after: the three name lines make one entry.
        Assert.Equal(3, root.entries.Count);
        DataNode sub = Assert.Single(root.childs.Values);
        Assert.Equal("1", sub.getEntryByName("key").value);
        DataNode inner = sub.childs["Inner"];
        Assert.Equal("yes", inner.getEntryByName("deep").value);
        // The path starts with the separator, then the root name.
        Assert.Equal(@"\config\Sub\Inner", inner.getFdn());
    }

    [Fact]
    public void TextFileLineWithoutAssignmentThrows()
    {
        // The second line has no '=', and the message carries its line number.
        Exception ex = Assert.Throws<Exception>(() => ParseConfig("a=1", "oops"));
        Assert.Contains(":2", ex.Message);
    }

    [Fact]
    public void RegistrySearchReadsTreeAndUpdateWritesEachKindOfChange()
    {
        // A fresh key per run, 32 hex digits long.
        string path = @"Software\SolbetecTests\" + Guid.NewGuid().ToString("N");
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
        {
            key.SetValue("count", 1);
            key.SetValue("gone", "x");
            using (RegistryKey child = key.CreateSubKey(@"old\deeper"))
                child.SetValue("v", "deep");
            using (RegistryKey old = key.OpenSubKey("old", true))
            {
                // A QWord beyond int range and an unexpanded ExpandString, both checked after the
                // rename moves their key.
                old.SetValue("big", 5000000000L, RegistryValueKind.QWord);
                old.SetValue("home", @"%HOME%\x", RegistryValueKind.ExpandString);
            }
            key.CreateSubKey("doomed").Close();
        }
        DataProviderRegistry dp = new DataProviderRegistry();

        DataNode root = dp.search(@"HKLM\" + path, DataProvider.SearchScope.SubTree, null);
        Assert.Equal(1, root.getEntryByName("count").value);
        Assert.Equal("deep", root.childs["old"].childs["deeper"].getEntryByName("v").value);

        // One change of each kind: modified and deleted values, a new multi-string value and a new
        // node. It also makes nodes through GetSubDataNode with intermediate keys, renames a node
        // that carries a subtree and deletes a node.
        DataAttribute count = root.getEntryByName("count");
        count.value = 2;
        count.state = DataAttribute.State._MODIFIED;
        root.getEntryByName("gone").state = DataAttribute.State._DELETE;
        root.addEntry(new DataAttribute(root, "added", new[] { "a", "b" }, DataAttribute.State._NEW));
        DataNode created = new DataNode(root, "created");
        created.state = DataNode.State._NEW;
        created.addEntry(new DataAttribute(created, "n", "new", DataAttribute.State._NEW));
        // true creates the missing temp and temp\inner nodes.
        DataNode temp = CDataHelpers.GetSubDataNode(root, @"temp\inner", true);
        temp.addEntry(new DataAttribute(temp, "t", 7, DataAttribute.State._NEW));
        // A created node that receives no values; the key list below leaves it out.
        CDataHelpers.GetSubDataNode(root, "empty", true);
        root.childs["old"].rename("renamed");
        root.childs["doomed"].delete();

        // true writes the changes of the whole tree.
        dp.update(root, true);

        DataNode reread = new DataProviderRegistry().search(@"HKLM\" + path, DataProvider.SearchScope.SubTree, null);
        Assert.Equal(2, reread.getEntryByName("count").value);
        Assert.Null(reread.getEntryByName("gone"));
        Assert.Equal(new[] { "a", "b" }, reread.getEntryByName("added").value);
        Assert.Equal("new", reread.childs["created"].getEntryByName("n").value);
        Assert.Equal(7, reread.childs["temp"].childs["inner"].getEntryByName("t").value);
        Assert.Equal("deep", reread.childs["renamed"].childs["deeper"].getEntryByName("v").value);
        using (RegistryKey renamed = Registry.LocalMachine.OpenSubKey(path + @"\renamed"))
        {
            Assert.Equal(RegistryValueKind.QWord, renamed.GetValueKind("big"));
            Assert.Equal(5000000000L, renamed.GetValue("big"));
            Assert.Equal(RegistryValueKind.ExpandString, renamed.GetValueKind("home"));
            Assert.Equal(@"%HOME%\x", renamed.GetValue("home", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
        }
        // old, doomed and empty are not among the keys; ordinal sorting fixes the order.
        Assert.Equal(new[] { "created", "renamed", "temp" }, Sorted(reread.childs.Keys));
        // After update the in-memory values are back to _UNMODIFIED.
        Assert.Equal(DataAttribute.State._UNMODIFIED, count.state);
    }

    [Fact]
    public void RegistrySearchAndUpdateKeepToEachNodesOwnHive()
    {
        string path = @"Software\SolbetecTests\" + Guid.NewGuid().ToString("N");
        // The same path in both hives, each holding its hive's name, e.g. "HKEY_CURRENT_USER", so
        // a read from the wrong hive shows.
        foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            using (RegistryKey key = hive.CreateSubKey(path + @"\child\grandchild"))
                key.SetValue("v", hive.Name);
        try
        {
            DataProviderRegistry dp = new DataProviderRegistry();
            DataNode machine = dp.search(@"HKLM\" + path, DataProvider.SearchScope.SubTree, null);
            // TwoLevel still reaches the grandchild, two levels below the base.
            DataNode user = dp.search(@"HKCU\" + path, DataProvider.SearchScope.TwoLevel, null);

            Assert.Equal("HKEY_CURRENT_USER", user.childs["child"].childs["grandchild"].getEntryByName("v").value);
            DataAttribute machineValue = machine.childs["child"].childs["grandchild"].getEntryByName("v");
            machineValue.value = "changed";
            machineValue.state = DataAttribute.State._MODIFIED;
            // Only the HKLM copy may change; the HKCU value is checked unchanged.
            dp.update(machine, true);

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path + @"\child\grandchild"))
                Assert.Equal("changed", key.GetValue("v"));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path + @"\child\grandchild"))
                Assert.Equal("HKEY_CURRENT_USER", key.GetValue("v"));
        }
        finally
        {
            // Only the HKCU copy is removed here.
            Registry.CurrentUser.DeleteSubKeyTree(path);
        }
    }

    [Fact]
    public void RegistryRenameOntoAnotherExistingKeyThrowsAndKeepsBoth()
    {
        string path = @"Software\SolbetecTests\" + Guid.NewGuid().ToString("N");
        Registry.LocalMachine.CreateSubKey(path + @"\taken").Close();
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path + @"\mine"))
            key.SetValue("v", 1);
        DataProviderRegistry dp = new DataProviderRegistry();
        DataNode mine = dp.search(@"HKLM\" + path + @"\mine", DataProvider.SearchScope.SubTree, null);

        // A sibling named "taken" already exists, so the write-back throws and neither key is
        // renamed or removed.
        mine.rename("taken");
        Assert.Throws<Exception>(() => dp.update(mine, true));

        using (RegistryKey parent = Registry.LocalMachine.OpenSubKey(path))
            Assert.Equal(new[] { "mine", "taken" }, Sorted(parent.GetSubKeyNames()));
    }

    [Fact]
    public void NodeNamesKeepProviderOrderAndOldPathAfterUnlink()
    {
        // With "," as separator a child's name goes in front of its parent's: "cn=a" under
        // "ou=people,dc=example".
        DataNode ldap = new DataNode("ou=people,dc=example", new HighPartRightProvider());
        Assert.Equal("ou=people,dc=example", ldap.getFdn());
        Assert.Equal("cn=a,ou=people,dc=example", new DataNode(ldap, "cn=a").getFdn());

        DataNode root = Profile("profile");
        DataNode leaf = new DataNode(new DataNode(root, "a"), "b");
        root.childs["a"].rename("x");
        leaf.unlinkFromParent();
        // After the rename and the unlink the leaf still builds its path through its old parent,
        // with x for the new name and a for the old.
        Assert.Equal(@"HKLM\Software\profile\x\b", leaf.getFdn());
        Assert.Equal(@"HKLM\Software\profile\a\b", leaf.getOldFdn());
    }

    /// <summary>
    /// Only the separator is needed; the tests here never search or update through it.
    /// </summary>
    class HighPartRightProvider : DataProvider
    {
        public HighPartRightProvider() { dnSeperator = ","; }
        public override DataNode search(string searchBase, SearchScope searchScope, DataNode dnRoot) { throw new NotSupportedException(); }
        public override void update(DataNode dn, bool recursive) { throw new NotSupportedException(); }
    }

    static string[] Sorted(IEnumerable<string> names)
    {
        List<string> list = new List<string>(names);
        // Ordinal sorting ignores culture and the order the names were enumerated in.
        list.Sort(StringComparer.Ordinal);
        return list.ToArray();
    }

    static DataNode Profile(string name)
    {
        return new DataNode(@"HKLM\Software\" + name, new DataProviderRegistry());
    }

    /// <summary>
    /// The values are made with no node and joined to this one by addEntry.
    /// </summary>
    static DataNode Child(DataNode parent, string rDN, uint flags, params DataAttribute[] entries)
    {
        DataNode dn = new DataNode(parent, rDN, flags);
        foreach (DataAttribute da in entries)
            dn.addEntry(da);
        return dn;
    }

    /// <summary>
    /// Defaults for the merge tests: plain values, one flagged Hidden, one flagged NoDefaultValue,
    /// a wildcard node srv*, a Section node and a hidden node.
    /// </summary>
    static DataNode HardcodedDefaults()
    {
        DataNode defaults = Profile("defaults");
        defaults.addEntry(new DataAttribute(defaults, "port", 10));
        defaults.addEntry(new DataAttribute(defaults, "Name", "default"));
        defaults.addEntry(new DataAttribute(defaults, "hidden", 1, (uint)CDataHelpers.ConfigFlags.Hidden));
        defaults.addEntry(new DataAttribute(defaults, "nodefault", "x", (uint)CDataHelpers.ConfigFlags.NoDefaultValue));
        Child(defaults, "srv*", 0, new DataAttribute(null, "timeout", 30));
        Child(defaults, "Section", 0, new DataAttribute(null, "s", "v"));
        Child(defaults, "hiddenNode", (uint)CDataHelpers.ConfigFlags.Hidden);
        return defaults;
    }

    [Fact]
    public void DefaultsMergeHonoursFlagsWildcardsAndCase()
    {
        DataNode profile = Profile("profile");
        DataAttribute ownName = profile.addEntry(new DataAttribute(profile, "name", "mine", DataAttribute.State._UNMODIFIED));
        DataNode srv1 = Child(profile, "srv1", 0);
        DataNode other = Child(profile, "other", 0);
        DataNode section = Child(profile, "section", 0);
        section.state = DataNode.State._UNMODIFIED;

        // true honours the flags and wildcards and matches names without regard to case.
        CDataHelpers.ConfigAssignDefaultValues(profile, HardcodedDefaults(), true);

        Assert.Equal(10, profile.getEntryByName("port").value);
        Assert.Equal(DataAttribute.State._NEW, profile.getEntryByName("port").state);
        Assert.Null(profile.getEntryByName("hidden"));
        Assert.Null(profile.getEntryByName("nodefault"));
        // The profile's "name" meets the default "Name": its value "mine" stays, now under "Name",
        // and the old entry is marked _DELETE.
        Assert.Equal("mine", profile.getEntryByName("Name").value);
        Assert.Equal(DataAttribute.State._DELETE, ownName.state);
        // srv* applies to srv1 but not to other, and is not created itself.
        Assert.Equal(30, srv1.getEntryByName("timeout").value);
        Assert.Empty(other.entries);
        // The same node object, re-keyed under the default's casing and marked _MODIFIED.
        Assert.Same(section, profile.childs["Section"]);
        Assert.Equal(DataNode.State._MODIFIED, section.state);
        Assert.Equal("v", section.getEntryByName("s").value);
        Assert.False(profile.childs.ContainsKey("srv*"));
        Assert.False(profile.childs.ContainsKey("hiddenNode"));
    }

    [Fact]
    public void DefaultsMergeWithoutFlagsAddsEverything()
    {
        DataNode profile = Profile("profile");

        // Without the flag argument, the Hidden and NoDefaultValue entries are added and srv*
        // becomes a node of its own.
        CDataHelpers.ConfigAssignDefaultValues(profile, HardcodedDefaults());

        Assert.Equal(1, profile.getEntryByName("hidden").value);
        Assert.Equal("x", profile.getEntryByName("nodefault").value);
        Assert.Equal(DataNode.State._NEW, profile.childs["hiddenNode"].state);
        Assert.Equal(30, profile.childs["srv*"].getEntryByName("timeout").value);
    }

    [Fact]
    public void DefaultsMergeThrowsOnValueTypeMismatch()
    {
        DataNode profile = Profile("profile");
        profile.addEntry(new DataAttribute(profile, "port", "ten", DataAttribute.State._UNMODIFIED));

        // A string "ten" against the default int 10; the message names the full path of the
        // profile's value.
        Exception ex = Assert.Throws<Exception>(() => CDataHelpers.ConfigAssignDefaultValues(profile, HardcodedDefaults(), true));
        Assert.Contains("ValueType Mismatch!", ex.Message);
        Assert.Contains(@"HKLM\Software\profile\port", ex.Message);
    }

    [Fact]
    public void MultiConfigReadsLastActiveLayerAndWritesModifyingProfile()
    {
        DataNode defaults = Profile("defaults");
        Child(defaults, "net", 0, new DataAttribute(null, "port", 10, DataAttribute.State._UNMODIFIED));
        DataNode site = Profile("site");
        DataAttribute sitePort = new DataAttribute(null, "port", 20, DataAttribute.State._UNMODIFIED);
        Child(site, "net", 0, sitePort);
        DataNode user = Profile("user");
        Dictionary<string, DataNode> profiles = new Dictionary<string, DataNode> { { "site", site }, { "user", user } };

        // Layers are given in order, and the last one holding a live value is active, here site
        // with 20. user lacks the value, so _TEMP placeholders for both node and value are created
        // in it.
        MultiConfigDataAttribute port = CDataHelpers.CreateMultiConfigDataAttributeFromConfigs("net", "port", "defaults;site;user", defaults, profiles);

        Assert.Equal(3, port.ConfigsCount);
        Assert.Equal(20, port.value);
        Assert.Equal("site", port.ActiveConfigName);
        Assert.False(port.isValueSetInActiveConfig);
        DataAttribute placeholder = user.childs["net"].getEntryByName("port");
        Assert.Equal(DataAttribute.State._TEMP, placeholder.state);
        Assert.Equal(DataNode.State._TEMP, user.childs["net"].state);

        // With site's value deleted the defaults' 10 shows; ActiveConfigDepth reads 2 when the
        // first of the three layers supplies it.
        sitePort.state = DataAttribute.State._DELETE;
        Assert.Equal(10, port.value);
        Assert.Equal(2, port.ActiveConfigDepth);

        // A write goes to the last layer: the placeholder turns _NEW with 30 and the defaults keep
        // 10.
        port.value = 30;
        Assert.Equal(DataAttribute.State._NEW, placeholder.state);
        Assert.Equal(30, placeholder.value);
        Assert.Equal(30, port.value);
        Assert.Equal("user", port.ActiveConfigName);
        Assert.Equal(10, defaults.childs["net"].getEntryByName("port").value);
    }
}
