using System;
using System.Windows.Forms;

namespace Solbetec.Controls
{
    /// <summary>Windows Forms list control for strings that are added and deleted by the end user.</summary>
    public class EditableListBox : ListBox // https://msdn.microsoft.com/de-de/library/system.windows.forms.listbox.aspx
    {
        /// <summary>
        /// The in-place text box that the Insert key opens; Enter adds its text, Escape cancels.
        /// </summary>
        private TextBox editBox;

        #region Properties
        /// <summary>
        /// Hides ListBox.Items with a plain string array; code typed as ListBox still reaches the
        /// base collection.
        /// </summary>
        public new string[] Items
        {
            get
            {
                string[] items = new string[base.Items.Count];
                base.Items.CopyTo(items, 0);
                return items;
            }
            set
            {
                base.Items.Clear();
                base.Items.AddRange(value);
            }
        }
        #endregion

        /// <summary>
        /// Delete removes the selected string, Insert opens the text box for a new one. Each change
        /// raises TextChanged.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete && SelectedIndex >= 0)
            {
                base.Items.RemoveAt(SelectedIndex);
                OnTextChanged(EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Insert && editBox == null)
            {
                editBox = new TextBox();
                editBox.SetBounds(0, 0, ClientSize.Width, editBox.PreferredHeight);
                editBox.KeyDown += new KeyEventHandler(editBox_KeyDown);
                editBox.Leave += new EventHandler(editBox_Leave);
                Controls.Add(editBox);
                editBox.Focus();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        void editBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                string text = editBox.Text;
                closeEditBox();
                if (text.Length > 0)
                {
                    SelectedIndex = base.Items.Add(text);
                    OnTextChanged(EventArgs.Empty);
                }
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                closeEditBox();
                e.Handled = true;
            }
        }

        void editBox_Leave(object sender, EventArgs e)
        {
            closeEditBox();
        }

        private void closeEditBox()
        {
            if (editBox == null)
                return;
            TextBox box = editBox;
            editBox = null;
            Controls.Remove(box);
            box.Dispose();
            Focus();
        }
    }
}
