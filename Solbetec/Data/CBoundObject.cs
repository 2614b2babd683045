/*
 * Holds a single binding between a control and either a DataAttribute or a DataNode. It also keeps
 * the BindingType that says how they map, an int argument for that mapping and an optional
 * validator. The delegates give the shapes of the callbacks around validation and write-back.
 * ValidateData runs in a fixed order: for text bound to an int value it first checks that the text
 * parses. Only if that passes does it call the validator given at construction, whose verdict and
 * message then decide the result.
 */
using System;
using System.Windows.Forms;

namespace Solbetec.Data
{
    /// <summary>How CDataBinding maps a control to a DataAttribute (da) or a DataNode (dn).</summary>
    public enum BindingType
    {
        bindingType_invalid,
        bindingType_da_ValueToText,
        bindingType_da_IntBitMaskBindArgsToChecked,
        bindingType_da_ValueToComboBoxItemCKeyValuePairValue,
        bindingType_da_MultiSZNameValuesToDGV,
        bindingType_da_MultiSZToEditableListBox,
        bindingType_dn_NodeNameToText,
        bindingType_dn_DnChildsToDGVrows,
        bindingType_dn_NameValuesToDGVrow
    }

    public delegate bool ValidateDataDelegate(CBoundObject boundObject, out string message);
    public delegate void ValidationFailedDelegate(CBoundObject boundObject, string message);
    public delegate void DataSubmittedDelegate(CBoundObject boundObject, bool dataChanged);
    public delegate void DataSubmittedDelegate2(CBoundObject boundObject, bool dataChanged, object oldValue);
    public delegate void CBoundObjectDelegate(CBoundObject boundObject);
    public delegate void UpdateDataFromControlDelegate(CBoundObject boundObject, out bool forceChange, out bool dataChanged);

    /// <summary>One binding of CDataBinding: the control, what it shows and how.</summary>
    public class CBoundObject
    {
        public Control boundControl;
        public IDataAttribute boundDataAttribute;
        public DataNode boundDataNode;
        public BindingType bindingType;
        /// <summary>
        /// Extra int for the binding type; the constructors that take none set it to 0.
        /// </summary>
        public int bindArguments;
        private ValidateDataDelegate validateData;

        public CBoundObject(Control boundControl, IDataAttribute boundDataAttribute, BindingType bindingType, int bindArguments, ValidateDataDelegate validateData)
        {
            this.boundControl = boundControl;
            this.boundDataAttribute = boundDataAttribute;
            this.bindingType = bindingType;
            this.bindArguments = bindArguments;
            this.validateData = validateData;
        }

        public CBoundObject(Control boundControl, IDataAttribute boundDataAttribute, BindingType bindingType, ValidateDataDelegate validateData)
            : this(boundControl, boundDataAttribute, bindingType, 0, validateData) { }

        /// <summary>
        /// boundDataAttribute stays null here; ValidateData reads it only when bindingType is
        /// bindingType_da_ValueToText.
        /// </summary>
        public CBoundObject(Control boundControl, DataNode boundDataNode, BindingType bindingType, ValidateDataDelegate validateData)
            : this(boundControl, (IDataAttribute)null, bindingType, 0, validateData)
        {
            this.boundDataNode = boundDataNode;
        }

        /// <summary>
        /// Text bound to an int must read as decimal or as "0x" hex, the two forms that the
        /// write-back parses; anything else is left to the ValidateDataDelegate, if there is one.
        /// </summary>
        public bool ValidateData(out string message)
        {
            message = "";
            // The type of the value now held decides, so text bound to a string such as "0xab" is
            // never parsed here. The parsed number is discarded; this only tests that parsing
            // succeeds.
            if (bindingType == BindingType.bindingType_da_ValueToText && boundDataAttribute.value is int)
            {
                string txt = boundControl.Text;
                try
                {
                    // The prefix test is case-sensitive, so "0X1F" goes to intFromText instead.
                    if (txt.StartsWith("0x"))
                        CDataHelpers.UintFromHex(txt);
                    else
                        CDataHelpers.intFromText(txt);
                }
                catch (Exception ex)
                {
                    message = "\"" + txt + "\" is no decimal or 0x hex number: " + ex.Message;
                    return false;
                }
            }
            // Reached only when the int check passed; the delegate sets the message itself.
            if (validateData != null)
                return validateData(this, out message);
            return true;
        }
    }
}
