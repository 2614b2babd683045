using System.Windows.Forms;

namespace Solbetec.Controls
{
    /// <summary>Windows Forms list control for strings that are added and deleted by the end user.</summary>
    public abstract class EditableListBox : ListBox // https://msdn.microsoft.com/de-de/library/system.windows.forms.listbox.aspx
    {
        #region Properties
        /// <summary>
        /// Hides ListBox.Items with a plain string array; code typed as ListBox still reaches the
        /// base collection.
        /// </summary>
        public abstract string[] Items
        {
            get;
            set;
        }
        #endregion
    }
}
