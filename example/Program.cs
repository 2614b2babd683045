// Example for the Solbetec library: a profile in the registry, merged with defaults built in
// code, shown in a form whose controls CDataBinding keeps in step with it, and saved back.
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Solbetec;
using Solbetec.Controls;
using Solbetec.Data;

static class Program
{
    /// <summary>
    /// Path below HKLM used both for reading the profile and for the defaults node, so both name
    /// the same key.
    /// </summary>
    const string ProfileKey = @"Software\SolbetecExample";
    static readonly LogDispatcher log = new LogDispatcher();

    // The hardcoded configuration that CDataHelpers.ConfigAssignDefaultValues merges in.
    static DataNode BuildDefaults()
    {
        DataNode defaults = new DataNode(@"HKLM\" + ProfileKey, new DataProviderRegistry());
        defaults.addEntry(new DataAttribute(defaults, "flags", 0x0001));
        defaults.addEntry(new DataAttribute(defaults, "color", "blue"));
        // String arrays: names are shown one per line in the EditableListBox, and settings as
        // name=value rows in the grid.
        defaults.addEntry(new DataAttribute(defaults, "names", new[] { "alice", "bob" }));
        defaults.addEntry(new DataAttribute(defaults, "settings", new[] { "timeout=30", "retries=3" }));
        return defaults;
    }

    [STAThread]
    static void Main()
    {
        log.logs.Add(new LogToTextWriter(Console.Out, Log.LogLevel.INFO));

        log.send(Log.LogLevel.INFO, "Reading profile HKLM\\{0}", ProfileKey);
        // Ensures the key exists before it is searched; the handle is closed at once.
        Registry.LocalMachine.CreateSubKey(ProfileKey).Close();
        DataProviderRegistry dp = new DataProviderRegistry();
        DataNode profile = dp.search(@"HKLM\" + ProfileKey, DataProvider.SearchScope.SubTree, null);
        log.send(Log.LogLevel.INFO, "Read {0} values", profile.entries.Count);

        // Defaults that the profile lacks are added as new values; they reach the registry only
        // when Save is clicked.
        CDataHelpers.ConfigAssignDefaultValues(profile, BuildDefaults());
        log.send(Log.LogLevel.INFO, "Defaults merged: {0} values", profile.entries.Count);

        // Blocks until the form is closed; nothing is written after that.
        Application.Run(BuildForm(dp, profile));
    }

    static Form BuildForm(DataProviderRegistry dp, DataNode profile)
    {
        Form form = new Form();
        form.Text = "Solbetec example";
        form.ClientSize = new System.Drawing.Size(420, 380);

        TextBox flagsBox = new TextBox();
        CheckBox bitBox = new CheckBox();
        bitBox.Text = "Bit 0x0002 (double-click the number for decimal)";
        ComboBox colorBox = new ComboBox();
        // The combo shows each pair's first string and writes the second one to "color".
        colorBox.Items.AddRange(new object[] { new CKeyValuePair("Blue", "blue"), new CKeyValuePair("Red", "red"), new CKeyValuePair("Green", "green") });
        EditableListBox namesBox = new EditableListBox();
        DataGridView settingsGrid = new DataGridView();
        settingsGrid.Columns.Add("name", "Name");
        settingsGrid.Columns.Add("value", "Value");
        Button save = new Button();
        save.Text = "Save";

        Control[] controls = { Label("Flags"), flagsBox, bitBox, Label("Color"), colorBox, Label("Names (Insert adds, Delete removes)"), namesBox, Label("Settings"), settingsGrid, save };
        int top = 8;
        foreach (Control c in controls)
        {
            // Lists and grids get 80 pixels, other controls their preferred height. Each control
            // starts 4 pixels below the previous one, e.g. a 20-pixel label at 8 puts the next
            // control at 32.
            c.SetBounds(8, top, 404, c is EditableListBox || c is DataGridView ? 80 : c.PreferredSize.Height);
            top = c.Bottom + 4;
            form.Controls.Add(c);
        }

        CDataBinding binding = new CDataBinding();
        // true shows the int as hex, 1 as "0x0001".
        binding.bind(flagsBox, profile.getEntryByName("flags"), true);
        // Same value as the text box, but only bit 0x0002, which is clear in the default 0x0001.
        binding.bind(bitBox, profile.getEntryByName("flags"), 0x0002);
        binding.bind(colorBox, profile.getEntryByName("color"));
        binding.bind(namesBox, profile.getEntryByName("names"));
        binding.bind(settingsGrid, profile.getEntryByName("settings"));
        // Runs after each write-back; submissions that changed nothing are ignored.
        binding.DataSubmittedEvent += (bo, changed) =>
        {
            if (!changed) return;
            log.send(Log.LogLevel.INFO, "{0} changed: {1}", bo.boundDataAttribute.name, bo.boundDataAttribute.state);
            // the text box and the check box show the same value
            if (bo.boundControl == bitBox) binding.updateControlFromData(flagsBox);
            if (bo.boundControl == flagsBox) binding.updateControlFromData(bitBox);
        };
        binding.ValidationFailedEvent += (bo, message) => log.send(Log.LogLevel.WARNING, "{0}: {1}", bo.boundDataAttribute.name, message);

        save.Click += (sender, e) =>
        {
            // Recursive write of the whole profile, merged defaults included.
            dp.update(profile, true);
            log.send(Log.LogLevel.INFO, "Saved to HKLM\\{0}", ProfileKey);
        };
        return form;
    }

    static Label Label(string text)
    {
        Label label = new Label();
        label.Text = text;
        return label;
    }
}
