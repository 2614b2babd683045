/*
 * Each test adds values to one in-memory node, binds controls to them through CDataBinding, and
 * asserts what the controls show, which values and states the write-back leaves and which events
 * fire. xUnit builds a new instance per test, so form, binding and node start fresh, and Dispose
 * disposes the form. The node's registry path is never read or written here. Press hands key
 * messages straight to the control's window target, so keys arrive without focus or a message
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Solbetec.Controls;
using Solbetec.Data;
using Xunit;

// Windows Forms under an X display (xvfb-run): each test shows its controls on a form, edits
// them as a user would, and validates the form, which writes the values back.
public class BindingTests : IDisposable
{
    readonly Form form = new Form();
    readonly CDataBinding binding = new CDataBinding();
    readonly DataNode node = new DataNode(@"HKLM\Software\profile", new DataProviderRegistry());

    public void Dispose() { form.Dispose(); }

    void Show(params Control[] controls)
    {
        form.Controls.AddRange(controls);
        form.Show();
        // Lets the form process the messages queued by showing it before the test binds or edits.
        Application.DoEvents();
    }

    /// <summary>
    /// _UNMODIFIED by default, so any state change after validation comes from the write-back.
    /// </summary>
    DataAttribute Value(string name, object value, DataAttribute.State state = DataAttribute.State._UNMODIFIED)
    {
        return node.addEntry(new DataAttribute(node, name, value, state));
    }

    // A key pressed on the control: its WM_KEYDOWN message.
    static void Press(Control control, Keys key)
    {
        Message m = Message.Create(control.Handle, 0x0100, (IntPtr)key, IntPtr.Zero);
        control.WindowTarget.OnMessage(ref m);
    }

    static DataGridView Grid()
    {
        DataGridView grid = new DataGridView();
        grid.Columns.Add("name", "Name");
        grid.Columns.Add("value", "Value");
        return grid;
    }

    [Fact]
    public void TextBoxWritesIntBackInDecimalAndHex()
    {
        // mask starts _NEW and stays so after its change, unlike number; code holds a string, so
        // its text is not parsed.
        DataAttribute number = Value("number", 7), mask = Value("mask", 1, DataAttribute.State._NEW), code = Value("code", "0xab");
        TextBox dec = new TextBox(), hex = new TextBox(), text = new TextBox();
        List<bool> submitted = new List<bool>();
        binding.DataSubmittedEvent += (bo, changed) => submitted.Add(changed);
        Show(dec, hex, text);
        binding.bind(dec, number);
        // true shows the int in hex with four digits.
        binding.bind(hex, mask, true);
        binding.bind(text, code);
        Assert.Equal("7", dec.Text);
        Assert.Equal("0x0001", hex.Text);

        dec.Text = "42";
        hex.Text = "0x1f";
        Assert.True(form.ValidateChildren());

        Assert.Equal(42, number.value);
        Assert.Equal(DataAttribute.State._MODIFIED, number.state);
        Assert.Equal(31, mask.value);
        Assert.Equal(DataAttribute.State._NEW, mask.state);
        // "0x1f" parses to 31 and is shown again in upper-case four-digit hex.
        Assert.Equal("0x001F", hex.Text);
        Assert.Equal("0xab", text.Text);
        Assert.Equal(DataAttribute.State._UNMODIFIED, code.state);
        // One entry per submission in control order: dec and hex changed, text did not.
        Assert.Equal(new[] { true, true, false }, submitted);
    }

    [Fact]
    public void ValidationRefusesBadIntTextAndWhatTheValidatorRefuses()
    {
        DataAttribute number = Value("number", 7), name = Value("name", "ok");
        TextBox numberBox = new TextBox(), nameBox = new TextBox();
        List<string> failures = new List<string>();
        binding.ValidationFailedEvent += (bo, message) => failures.Add(bo.boundDataAttribute.name + ": " + message);
        // Applies to every binding and runs after the built-in int check.
        binding.ValidateDataEvent += (CBoundObject bo, out string message) =>
        {
            message = "must not be empty";
            return bo.boundControl.Text.Length > 0;
        };
        Show(numberBox, nameBox);
        binding.bind(numberBox, number);
        binding.bind(nameBox, name);

        numberBox.Text = "12abc";
        // "12abc" fails the int check, so the value keeps 7 and one failure is reported; nameBox
        // still holds "ok" and passes.
        Assert.False(form.ValidateChildren());
        Assert.Equal(7, number.value);
        Assert.StartsWith("number: \"12abc\"", Assert.Single(failures));

        // Now the number passes and 0x10 is written as 16, while the empty name is refused and its
        // value stays.
        numberBox.Text = "0x10";
        nameBox.Text = "";
        Assert.False(form.ValidateChildren());
        Assert.Equal(16, number.value);
        Assert.Equal("ok", name.value);
        Assert.Equal("name: must not be empty", failures[1]);
    }

    [Fact]
    public void CheckBoxSetsAndClearsItsBit()
    {
        DataAttribute flags = Value("flags", 0x01);
        CheckBox box = new CheckBox();
        Show(box);
        // Bit 0x04 is clear in 0x01, so the box starts unchecked; checking gives 0x01|0x04 = 0x05,
        // and unchecking clears it back to 0x01.
        binding.bind(box, flags, 0x04);
        Assert.False(box.Checked);

        box.Checked = true;
        form.ValidateChildren();
        Assert.Equal(0x05, flags.value);
        Assert.Equal(DataAttribute.State._MODIFIED, flags.state);

        box.Checked = false;
        form.ValidateChildren();
        Assert.Equal(0x01, flags.value);
    }

    [Fact]
    public void RadioButtonsWriteBothBitsWhenASiblingIsClicked()
    {
        DataAttribute flags = Value("flags", 0x01);
        RadioButton first = new RadioButton(), second = new RadioButton();
        Show(first, second);
        binding.bind(first, flags, 0x01);
        binding.bind(second, flags, 0x02);
        Assert.True(first.Checked);

        // No ValidateChildren: checking the sibling unchecks the first, and the value is written
        // at once with bit 0x01 cleared and 0x02 set.
        second.Checked = true;

        Assert.False(first.Checked);
        Assert.Equal(0x02, flags.value);
        Assert.Equal(DataAttribute.State._MODIFIED, flags.state);
    }

    [Fact]
    public void ComboBoxSelectsAndWritesKeyValuePairValue()
    {
        DataAttribute mode = Value("mode", "b");
        ComboBox combo = new ComboBox();
        // The pairs show their first string; the value "b" selects "Second".
        combo.Items.AddRange(new object[] { new CKeyValuePair("First", "a"), new CKeyValuePair("Second", "b") });
        Show(combo);
        binding.bind(combo, mode);
        Assert.Equal("Second", combo.Text);

        combo.SelectedIndex = 0;
        form.ValidateChildren();

        Assert.Equal("a", mode.value);
        Assert.Equal(DataAttribute.State._MODIFIED, mode.state);
    }

    [Fact]
    public void GridWritesNameValueLines()
    {
        // A line splits at its first '=', so "b=2=x" becomes name b and value "2=x".
        DataAttribute lines = Value("lines", new[] { "a=1", "b=2=x" });
        DataGridView grid = Grid();
        Show(grid);
        binding.bind(grid, lines);
        Assert.Equal("2=x", grid.Rows[1].Cells[1].Value);

        grid.Rows[1].Cells[1].Value = "3";
        // An empty value cell is written as "c=".
        grid.Rows.Add("c", null);
        form.ValidateChildren();

        Assert.Equal(new[] { "a=1", "b=3", "c=" }, lines.value);
        Assert.Equal(DataAttribute.State._MODIFIED, lines.state);
    }

    [Fact]
    public void NodeGridMarksModifiedNewAndDeletedValues()
    {
        DataAttribute a = Value("a", "1"), b = Value("b", "2");
        DataGridView grid = Grid();
        Show(grid);
        // Rows stand for the node's own values. An edited row marks its value _MODIFIED, a removed
        // row marks it _DELETE but leaves it in the node, and an added row becomes a _NEW value.
        binding.bind(grid, node, BindingType.bindingType_dn_NameValuesToDGVrow);
        Assert.Equal("b", grid.Rows[1].Cells[0].Value);

        grid.Rows[0].Cells[1].Value = "5";
        grid.Rows.RemoveAt(1);
        grid.Rows.Add("c", "3");
        form.ValidateChildren();

        Assert.Equal("5", a.value);
        Assert.Equal(DataAttribute.State._MODIFIED, a.state);
        Assert.Equal(DataAttribute.State._DELETE, b.state);
        DataAttribute c = node.getEntryByName("c");
        Assert.Equal("3", c.value);
        Assert.Equal(DataAttribute.State._NEW, c.state);
    }

    [Fact]
    public void TextBoxRenamesNode()
    {
        // The child joins node.childs under its name; renaming re-keys it there and keeps the old
        // name.
        DataNode child = new DataNode(node, "child");
        TextBox box = new TextBox();
        Show(box);
        binding.bind(box, child);
        Assert.Equal("child", box.Text);

        box.Text = "renamed";
        form.ValidateChildren();

        Assert.Same(child, node.childs["renamed"]);
        Assert.Equal(DataNode.State._MODIFIED, child.state);
        Assert.Equal("child", child.getOldRdn());
    }

    [Fact]
    public void EditableListBoxDeletesAndInsertsStrings()
    {
        DataAttribute names = Value("names", new[] { "a", "b", "c" });
        EditableListBox list = new EditableListBox();
        int changes = 0, notified = 0;
        list.TextChanged += (s, e) => changes++;
        binding.ControlDataChangedEvent += bo => notified++;
        Show(list);
        binding.bind(list, names);
        // Bound twice, yet the counts below expect one notification per change.
        binding.bind(list, names);
        Assert.Equal(new[] { "a", "b", "c" }, list.Items);

        list.SelectedIndex = 1;
        // Delete removes the selected "b"; Insert then opens a TextBox as the list's only child
        // control, and Enter adds its text.
        Press(list, Keys.Delete);
        Press(list, Keys.Insert);
        TextBox editor = Assert.IsType<TextBox>(Assert.Single(list.Controls));
        editor.Text = "typed";
        Press(editor, Keys.Enter);
        Press(list, Keys.Insert);
        // Escape closes the editor without adding, and Enter on an empty editor adds nothing, so
        // only two changes count.
        Press(list.Controls[0], Keys.Escape);
        Press(list, Keys.Insert);
        Press(list.Controls[0], Keys.Enter);

        Assert.Empty(list.Controls);
        Assert.Equal(new[] { "a", "c", "typed" }, list.Items);
        Assert.Equal(2, changes);
        Assert.Equal(2, notified);
        form.ValidateChildren();
        // Items reach the value only when the form is validated.
        Assert.Equal(new[] { "a", "c", "typed" }, names.value);
        Assert.Equal(DataAttribute.State._MODIFIED, names.state);
    }

    [Fact]
    public void InheritedMultiConfigValueIsWrittenIntoModifyingProfile()
    {
        DataNode defaults = new DataNode(@"HKLM\Software\defaults", new DataProviderRegistry());
        defaults.addEntry(new DataAttribute(defaults, "port", 10, DataAttribute.State._UNMODIFIED));
        Dictionary<string, DataNode> profiles = new Dictionary<string, DataNode> { { "profile", node } };
        // Layers are read left to right with the profile last; it has no port, so the defaults' 10
        // is shown.
        MultiConfigDataAttribute port = CDataHelpers.CreateMultiConfigDataAttributeFromConfigs("", "port", "defaults;profile", defaults, profiles);
        TextBox box = new TextBox();
        binding.ControlDataChangedEvent += bo => { };
        Show(box);
        binding.bind(box, port);
        Assert.Equal("10", box.Text);

        // The text ends where it began, yet the edit still writes the profile's own port value as
        // _NEW.
        box.Text = "";
        box.Text = "10";
        form.ValidateChildren();

        DataAttribute own = node.getEntryByName("port");
        Assert.Equal(10, own.value);
        Assert.Equal(DataAttribute.State._NEW, own.state);
        Assert.True(port.isValueSetInActiveConfig);
    }
}
