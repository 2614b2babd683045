/*
 * Keeps Windows Forms controls and data values (an IDataAttribute or a DataNode) in step, filling
 * a control from its data when it is bound and writing the control's edits back into the data once
 * the control has validated. Each bind overload builds a CBoundObject, drops any earlier binding
 * for that control, stores the new one keyed by the control, fills the control from the data and
 * only then subscribes to its Enter, Leave, Validating, Validated and value-change events.
 * Validating runs the binding's check and cancels the focus change on failure. Validated writes
 * the control into the data and then redraws the control from the stored result. Enter and Leave
 * track which binding has focus, and a value-changed flag set between them lets multi-config
 * attributes be written even when the value is unchanged; the submitted events then report whether
 * data changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Solbetec.Controls;

namespace Solbetec.Data {
 public class CDataBinding {
  public Color[] HirarchyColours = new Color[ 6 ] { Color.FromArgb( 255 , 255 , 255 ) , Color.FromArgb( 223 , 223 , 255 ) , Color.FromArgb( 191 , 191 , 239 ) , Color.FromArgb( 159 , 159 , 223 ) , Color.FromArgb( 127 , 127 , 207 ) , Color.FromArgb( 0 , 0 , 255 ) };
  /// <summary>
  /// Binding of the control that has focus: set on Enter, cleared on Leave and when that control is
  /// unbound. lastSelectedControl keeps the value after Leave and is cleared only by unbind.
  /// </summary>
  public CBoundObject selectedControl = null;
  public CBoundObject lastSelectedControl = null;
  /// <summary>
  /// The handlers are kept in fields so that the same delegate instances are added in
  /// registerControlEvents and removed in unbind.
  /// </summary>
  EventHandler eh_Validated = null;
  CancelEventHandler eh_Validating = null;
  /// <summary>
  /// Cleared on Enter and set by any value-change event of a bound control; updateDataFromControl
  /// reads it to force a write into a MultiConfigDataAttribute.
  /// </summary>
  private bool selectedControlValueChanged;
  public event ValidationFailedDelegate ValidationFailedEvent;
  public event ValidateDataDelegate ValidateDataEvent;
  public event DataSubmittedDelegate DataSubmittedEvent;
  public event DataSubmittedDelegate2 DataSubmittedEvent2;
  public event CBoundObjectDelegate UpdateControlFromDataEvent;
  public event UpdateDataFromControlDelegate UpdateDataFromControlEvent;
  public event CBoundObjectDelegate ControlDataChangedEvent;
  public event CBoundObjectDelegate ControlEnteredEvent;
  public event CBoundObjectDelegate ControlLeftEvent;
  /// <summary>
  /// Holds at most one binding per control; each bind overload unbinds first, because
  /// Dictionary.Add throws on a duplicate key.
  /// </summary>
  private Dictionary< Control , CBoundObject > boundObjects = new Dictionary< Control , CBoundObject >();
  public CDataBinding() {
   eh_Validating = new CancelEventHandler( ValidatingHandler );
   eh_Validated = new EventHandler( ValidatedHandler );
   return;
  }
  ~CDataBinding() {
   reset();
  }
  /// <summary>
  /// The keys are copied to an array first because unbind removes entries, and removing from a
  /// dictionary while enumerating its Keys throws InvalidOperationException.
  /// </summary>
  public void reset() {
   Control[] boundControls = new Control[ boundObjects.Keys.Count ];
   boundObjects.Keys.CopyTo( boundControls , 0 );
   foreach ( Control c in boundControls )
    unbind( c );
   boundControls = null;
   boundObjects = new Dictionary< Control , CBoundObject >();
   return;
  }
  /// <summary>
  /// Enables the control, since unbind disables it. Types are matched by their exact runtime name,
  /// so a subclass of TextBox falls to the default and throws. Because bind calls this last, a
  /// rejected control is already in boundObjects and already filled when the exception leaves.
  /// </summary>
  void registerControlEvents( Control bindControl ) {
   bindControl.Enabled = true;
   bindControl.Validated += eh_Validated;
   bindControl.Validating += eh_Validating;
   bindControl.Enter += new EventHandler( bindControl_Enter );
   bindControl.Leave += new EventHandler( bindControl_Leave );
   switch ( bindControl.GetType().ToString() ) {
    case "System.Windows.Forms.TextBox":
     ( ( TextBox )bindControl ).TextChanged += new EventHandler( CDataBinding_ControlValueChanged );
     ( ( TextBox )bindControl ).DoubleClick += new EventHandler( CDataBinding_DoubleClick );
     break;
    case "System.Windows.Forms.CheckBox":
     ( ( CheckBox )bindControl ).CheckedChanged += new EventHandler( CDataBinding_ControlValueChanged );
     break;
    case "System.Windows.Forms.RadioButton":
     ( ( RadioButton )bindControl ).CheckedChanged += new EventHandler( CDataBinding_ControlValueChanged );
     break;
    // A ComboBox reports changes through both events, so one edit can raise
    // ControlDataChangedEvent twice.
    case "System.Windows.Forms.ComboBox":
     ( ( ComboBox )bindControl ).TextChanged += new EventHandler( CDataBinding_ControlValueChanged );
     ( ( ComboBox )bindControl ).SelectedIndexChanged += new EventHandler( CDataBinding_ControlValueChanged );
     break;
    // A grid reports an edit as soon as the current cell turns dirty, before the edit is
    // committed.
    case "System.Windows.Forms.DataGridView":
     ( ( DataGridView )bindControl ).CurrentCellDirtyStateChanged += new EventHandler( CDataBinding_ControlValueChanged );
     break;
    case "Solbetec.Controls.EditableListBox":
     ( ( EditableListBox )bindControl ).TextChanged += new EventHandler( CDataBinding_ControlValueChanged );
     break;
    default:
     throw new NotSupportedException( "Control Type \"" + bindControl.GetType().ToString() + "\" is not supported yet" );
   }
   return;
  }
  /// <summary>
  /// Switches an int-valued text binding between decimal and hex text on double click. The hex form
  /// uses 0x{0:X4}, so 255 is shown as 0x00FF and 74565 as 0x12345. Any parse or format failure is
  /// swallowed and the text is left as it was. Setting Text raises TextChanged, so the
  /// value-changed flag is set, but the data itself is only written on Validated.
  /// </summary>
  void CDataBinding_DoubleClick( object sender , EventArgs e ) {
   if ( sender is Control ) {
    Control ctrl = ( Control )sender;
    if ( !boundObjects.ContainsKey( ctrl ) )
     throw new Exception( "Internal Error. Recieved 'DoubleClick' from a Control which isn't bound." );
    if ( ctrl is TextBox ) {
     CBoundObject bo = boundObjects[ ctrl ];
     if ( bo.bindingType == BindingType.bindingType_da_ValueToText ) {
      if ( bo.boundDataAttribute.value is int ) {
       string textValue;
       TextBox textControl = ( TextBox )ctrl;
       try {
        // Lower-cased so that a 0X prefix is detected too.
        string txt = textControl.Text.ToLower();
        if ( txt.StartsWith( "0x" ) )
         textValue = CDataHelpers.UintFromHex( txt ).ToString();
        else
         textValue = String.Format( "0x{0:X4}" , CDataHelpers.intFromText( textControl.Text ) );
        textControl.Text = textValue;
       }
       catch {
       }
      }
     }
    }
   }
   return;
  }
  /// <summary>
  /// Every value change marks the focused binding as edited and notifies ControlDataChangedEvent
  /// listeners. A radio button is written back at once: one that unchecks because a sibling was
  /// picked never takes focus, so it would never reach Validated.
  /// </summary>
  void CDataBinding_ControlValueChanged( object sender , EventArgs e ) {
   if ( sender is Control ) {
    Control ctrl = ( Control )sender;
    if ( !boundObjects.ContainsKey( ctrl ) )
     throw new Exception( "Internal Error. Recieved 'ValueChanged' from a Control which isn't bound." );
    selectedControlValueChanged = true;
    if ( ControlDataChangedEvent != null )
     ControlDataChangedEvent.Invoke( boundObjects[ ctrl ] );
    if ( ctrl is RadioButton )
     updateDataFromControl( ctrl );
   }
  }
  void bindControl_Enter( object sender , System.EventArgs e ) {
   // Cleared before the bound check, so entering any control that routes here resets the flag.
   selectedControlValueChanged = false;
   if ( sender is Control ) {
    if ( boundObjects.ContainsKey( ( Control )sender ) ) {
     selectedControl = boundObjects[ ( Control )sender ];
     lastSelectedControl = selectedControl;
     if ( this.ControlEnteredEvent != null )
      ControlEnteredEvent.Invoke( selectedControl );
    }
   }
  }
  /// <summary>
  /// The control being left has to be the binding recorded on Enter. An unbound sender or a
  /// different selection throws. selectedControl is cleared only after ControlLeftEvent has run
  /// with the old binding.
  /// </summary>
  void bindControl_Leave( object sender , System.EventArgs e ) {
   if ( sender is Control ) {
    CBoundObject old_selectedControl = selectedControl;
    if ( boundObjects.ContainsKey( ( Control )sender ) ) {
     if ( old_selectedControl != boundObjects[ ( Control )sender ] )
      throw new Exception( "Internal Error. Received \"Control Left\" from a Control which wasn't selected" );
     if ( this.ControlLeftEvent != null )
      ControlLeftEvent.Invoke( old_selectedControl );
    }
    else
     throw new Exception( "Internal Error. Received \"Control Left\" from a Control which isn't bound." );
    selectedControl = null;
   }
  }
  /// <summary>
  /// bindArgs is a bit mask within the int value. With a value of 6 and a mask of 4, 6 &amp; 4 = 4,
  /// so the box is checked. The control is filled before events are registered, so filling it
  /// raises no value-change handlers of this class.
  /// </summary>
  public void bind( CheckBox bindControl , IDataAttribute bindDataAttribute , int bindArgs ) {
   CBoundObject bo = new CBoundObject( bindControl , bindDataAttribute , BindingType.bindingType_da_IntBitMaskBindArgsToChecked , bindArgs , ValidateDataEvent );
   unbind( bindControl );
   boundObjects.Add( bindControl , bo );
   updateControlFromData( bindControl );
   registerControlEvents( bindControl );
  }
  /// <summary>
  /// Uses the same bit-mask mapping as the CheckBox overload. Each radio button owns its own bits
  /// of the shared int.
  /// </summary>
  public void bind( RadioButton bindControl , IDataAttribute bindDataAttribute , int bindArgs ) {
   CBoundObject bo = new CBoundObject( bindControl , bindDataAttribute , BindingType.bindingType_da_IntBitMaskBindArgsToChecked , bindArgs , ValidateDataEvent );
   unbind( bindControl );
   boundObjects.Add( bindControl , bo );
   updateControlFromData( bindControl );
   registerControlEvents( bindControl );
  }
  public void bind( ComboBox bindControl , IDataAttribute bindDataAttribute ) {
   CBoundObject bo = new CBoundObject( bindControl , bindDataAttribute , BindingType.bindingType_da_ValueToComboBoxItemCKeyValuePairValue , ValidateDataEvent );
   unbind( bindControl );
   boundObjects.Add( bindControl , bo );
   // DropDownList keeps the text limited to the listed items, which all have to be CKeyValuePair
   // for updateControlFromData to accept them.
   bindControl.DropDownStyle = ComboBoxStyle.DropDownList;
   updateControlFromData( bindControl );
   registerControlEvents( bindControl );
  }
  public void bind( TextBox bindControl , IDataAttribute bindDataAttribute ) {
   bind( bindControl , bindDataAttribute , false );
  }
  /// <summary>
  /// inthex is stored as bindArguments 1, which makes updateControlFromData show an int value as
  /// 0x-prefixed hex from the start.
  /// </summary>
  public void bind( TextBox bindControl , IDataAttribute bindDataAttribute , bool inthex ) {
   CBoundObject bo = new CBoundObject( bindControl , bindDataAttribute , BindingType.bindingType_da_ValueToText , ( inthex ? 1 : 0 ) , ValidateDataEvent );
   unbind( bindControl );
   boundObjects.Add( bindControl , bo );
   updateControlFromData( bindControl );
   registerControlEvents( bindControl );
  }
  public void bind( DataGridView bindControl , IDataAttribute bindDataAttribute ) {
   CBoundObject bo = new CBoundObject( bindControl , bindDataAttribute , BindingType.bindingType_da_MultiSZNameValuesToDGV , ValidateDataEvent );
   unbind( bindControl );
   boundObjects.Add( bindControl , bo );
   updateControlFromData( bindControl );
   registerControlEvents( bindControl );
  }
  public void bind( EditableListBox bindControl , IDataAttribute bindDataAttribute ) {
   CBoundObject bo = new CBoundObject( bindControl , bindDataAttribute , BindingType.bindingType_da_MultiSZToEditableListBox , ValidateDataEvent );
   unbind( bindControl );
   boundObjects.Add( bindControl , bo );
   updateControlFromData( bindControl );
   registerControlEvents( bindControl );
  }
  public void bind( TextBox bindControl , DataNode bindDataNode ) {
   CBoundObject bo = new CBoundObject( bindControl , bindDataNode , BindingType.bindingType_dn_NodeNameToText , ValidateDataEvent );
   unbind( bindControl );
   boundObjects.Add( bindControl , bo );
   updateControlFromData( bindControl );
   registerControlEvents( bindControl );
  }
  /// <summary>
  /// Only the three grid binding types accepted by bindsToDGV get through. Any other type is
  /// rejected before anything is unbound or stored.
  /// </summary>
  public void bind( DataGridView bindControl , DataNode bindDataNode , BindingType bindingType ) {
   if ( !bindsToDGV( bindingType ) )
    throw new System.ComponentModel.InvalidEnumArgumentException( "Binding Type \"" + bindingType.ToString() + "\" not supported for DataGridView Controls." );
   CBoundObject bo = new CBoundObject( bindControl , bindDataNode , bindingType , ValidateDataEvent );
   unbind( bindControl );
   boundObjects.Add( bindControl , bo );
   updateControlFromData( bindControl );
   registerControlEvents( bindControl );
  }
  /// <summary>
  /// Disables the control even if it was not bound. For a bound control it clears any selection
  /// references to the binding, removes the handlers and blanks the control, then drops the entry.
  /// Handlers are removed before blanking, so clearing the control raises no events here. A newly
  /// built EventHandler compares equal to the one added, because both have the same target and
  /// method.
  /// </summary>
  public void unbind( Control bindObject ) {
   lock ( bindObject ) {
    bindObject.Enabled = false;
    if ( boundObjects.ContainsKey( bindObject ) ) {
     CBoundObject bo = boundObjects[ bindObject ];
     if ( object.ReferenceEquals( selectedControl , bo ) )
      selectedControl = null;
     if ( object.ReferenceEquals( lastSelectedControl , bo ) )
      lastSelectedControl = null;
     bindObject.Validated -= eh_Validated;
     bindObject.Validating -= eh_Validating;
     bindObject.Leave -= new EventHandler( bindControl_Leave );
     bindObject.Enter -= new EventHandler( bindControl_Enter );
     // No default branch here: an unlisted control type just keeps its type-specific handlers.
     switch ( bindObject.GetType().ToString() ) {
      case "System.Windows.Forms.TextBox":
       ( ( TextBox )bindObject ).TextChanged -= new System.EventHandler( CDataBinding_ControlValueChanged );
       ( ( TextBox )bindObject ).DoubleClick -= new System.EventHandler( CDataBinding_DoubleClick );
       break;
      case "System.Windows.Forms.CheckBox":
       ( ( CheckBox )bindObject ).CheckedChanged -= new System.EventHandler( CDataBinding_ControlValueChanged );
       break;
      case "System.Windows.Forms.RadioButton":
       ( ( RadioButton )bindObject ).CheckedChanged -= new System.EventHandler( CDataBinding_ControlValueChanged );
       break;
      case "System.Windows.Forms.ComboBox":
       ( ( ComboBox )bindObject ).TextChanged -= new EventHandler( CDataBinding_ControlValueChanged );
       ( ( ComboBox )bindObject ).SelectedIndexChanged -= new EventHandler( CDataBinding_ControlValueChanged );
       break;
      case "System.Windows.Forms.DataGridView":
       ( ( DataGridView )bindObject ).CurrentCellDirtyStateChanged -= new EventHandler( CDataBinding_ControlValueChanged );
       break;
      case "Solbetec.Controls.EditableListBox":
       ( ( EditableListBox )bindObject ).TextChanged -= new EventHandler( CDataBinding_ControlValueChanged );
       break;
     }
     // Resets the control to an empty state suited to the binding; the data itself is left as it
     // is.
     switch ( bo.bindingType ) {
      case BindingType.bindingType_da_IntBitMaskBindArgsToChecked:
       if ( bo.boundControl is CheckBox )
        ( ( CheckBox )bo.boundControl ).Checked = false;
       else
        ( ( RadioButton )bo.boundControl ).Checked = false;
       break;
      case BindingType.bindingType_da_ValueToText:
       bo.boundControl.Text = "";
       break;
      case BindingType.bindingType_da_MultiSZToEditableListBox:
       ( ( EditableListBox )bo.boundControl ).Items = new string[ 0 ];
       break;
      case BindingType.bindingType_da_MultiSZNameValuesToDGV:
       ( ( DataGridView )bo.boundControl ).Rows.Clear();
       break;
      case BindingType.bindingType_da_ValueToComboBoxItemCKeyValuePairValue:
       ( ( ComboBox )bo.boundControl ).SelectedItem = null;
       ( ( ComboBox )bo.boundControl ).Text = "";
       break;
      case BindingType.bindingType_dn_DnChildsToDGVrows:
       ( ( DataGridView )bo.boundControl ).Rows.Clear();
       break;
      case BindingType.bindingType_dn_NameValuesToDGVrow:
       ( ( DataGridView )bo.boundControl ).Rows.Clear();
       break;
      case BindingType.bindingType_dn_NodeNameToText:
       bo.boundControl.Text = "";
       break;
      case BindingType.bindingType_invalid:
       throw new Exception( "Invalid bindingType" );
      default:
       throw new NotImplementedException( "mapping of bindingtype: " + bo.bindingType.ToString() + " has not been implemented." );
     }
     boundObjects.Remove( bindObject );
    }
   }
   return;
  }
  /// <summary>
  /// Gives the exact runtime type name, which the type checks in updateDataFromControl compare
  /// against.
  /// </summary>
  static string getObjectType( object obj ) {
   return obj.GetType().ToString();
  }
  private bool bindsToDGV( BindingType bindingType ) {
   return ( ( bindingType == BindingType.bindingType_dn_DnChildsToDGVrows ) || ( bindingType == BindingType.bindingType_dn_NameValuesToDGVrow ) || ( bindingType == BindingType.bindingType_da_MultiSZNameValuesToDGV ) );
  }
  /// <summary>
  /// Writes the control into the data and then redraws the control from the stored value. An int
  /// typed as decimal text comes back as the text of the parsed number, and 0x text comes back in
  /// the 0x{0:X4} form.
  /// </summary>
  void ValidatedHandler( object sender , EventArgs e ) {
   updateDataFromControl( ( Control )sender );
   updateControlFromData( ( Control )sender );
  }
  /// <summary>
  /// Setting Cancel keeps focus in the control, so Validated, and with it the write-back, does not
  /// run for invalid input.
  /// </summary>
  void ValidatingHandler( object sender , CancelEventArgs e ) {
   if ( boundObjects.ContainsKey( ( Control )sender ) )
    e.Cancel = !ValidateControl( ( Control )sender );
   else
    throw new Exception( "object: " + sender.GetType().ToString() + " name: " + ( ( Control )sender ).Name + " not found in boundObjects" );
  }
  /// <summary>
  /// An unbound control counts as valid. On failure, ValidationFailedEvent gets the binding and the
  /// message from ValidateData.
  /// </summary>
  bool ValidateControl( Control c ) {
   if ( boundObjects.ContainsKey( c ) ) {
    string s = "";
    bool res = boundObjects[ c ].ValidateData( out s );
    if ( !res && ValidationFailedEvent != null )
     ValidationFailedEvent.Invoke( boundObjects[ c ] , s );
    return res;
   }
   else
    return true;
  }
  /// <summary>
  /// With no focused binding there is nothing to check, so the result is true.
  /// </summary>
  public bool ValidateSelectedControl() {
   return ( ( selectedControl == null ) || ValidateControl( selectedControl.boundControl ) );
  }
  public bool isBound( Control boundControl ) {
   return boundObjects.ContainsKey( boundControl );
  }
  /// <summary>
  /// Compares elements by position with ordinal string equality, so {"a","b"} and {"b","a"} differ.
  /// </summary>
  bool StringArrayEqual( string[] a , string[] b ) {
   if ( a.Length != b.Length )
    return false;
   for ( int i = 0 ; i < a.Length ; ++i )
    if ( a[ i ] != b[ i ] )
     return false;
   return true;
  }
  /// <summary>
  /// Values of different runtime types never match, so an int 5 and a long 5 are unequal. Int,
  /// string and string[] compare by value. Any other type falls back to object ==, which is
  /// reference equality on boxed values.
  /// </summary>
  bool objectValuesEquals( object a , object b ) {
   if ( a.GetType() == b.GetType() ) {
    if ( a.GetType() == typeof( Int32 ) )return ( ( Int32 )a == ( Int32 )b );
    if ( a.GetType() == typeof( string ) ) return ( ( string )a == ( string )b );
    if ( a.GetType() == typeof( string[] ) ) return StringArrayEqual( ( string[] )a , ( string[] )b );
    return ( a == b );
   }
   return false;
  }
  public CBoundObject getBoundObjectForControl( Control boundControl ) {
   CBoundObject retVal;
   if ( boundObjects.TryGetValue( boundControl , out retVal ) )
    return retVal;
   else
    return null;
  }
  /// <summary>
  /// Copies the bound data into the control according to the binding type, then raises
  /// UpdateControlFromDataEvent. It throws for a control that has no binding.
  /// </summary>
  public void updateControlFromData( Control boundControl ) {
   if ( !boundObjects.ContainsKey( boundControl ) )
    throw new Exception( "Control " + boundControl.Name + " has no binding" );
   CBoundObject bo = boundObjects[ boundControl ];
   IDataAttribute da = bo.boundDataAttribute;
   DataNode dn = bo.boundDataNode;
   TextBox t = null;
   switch ( bo.bindingType ) {
    case BindingType.bindingType_da_IntBitMaskBindArgsToChecked:
     if ( bo.boundControl is CheckBox ) {
      CheckBox c = ( CheckBox )bo.boundControl;
      // Checked when any masked bit is set. With a mask of 3 and a value of 8, 8 & 3 = 0, so the
      // box is unchecked.
      c.Checked = ( ( ( int )da.value & bo.bindArguments ) != 0 );
     }
     else {
      RadioButton c = ( RadioButton )bo.boundControl;
      c.Checked = ( ( ( int )da.value & bo.bindArguments ) != 0 );
     }
     break;
    case BindingType.bindingType_da_ValueToText:
     t = ( TextBox )bo.boundControl;
     // A string[] is shown as one line per element. Only an int is shown as hex: when bound with
     // inthex, or when its text already reads as hex.
     if ( da.value.GetType() == typeof( string[] ) )
      t.Lines = ( string[] )da.value;
     else
      if ( ( da.value.GetType() == typeof( Int32 ) ) && ( ( bo.bindArguments == 1 ) || ( t.Text.ToLower().StartsWith( "0x" ) ) ) )
       t.Text = String.Format( "0x{0:X4}" , da.value );
      else
       t.Text = da.value.ToString();
     break;
    case BindingType.bindingType_da_ValueToComboBoxItemCKeyValuePairValue:
     // Selects the item whose CKeyValuePair.Value equals the data value, compared as string or
     // int, or by reference for other types. A non-CKeyValuePair item, or a pair whose value type
     // differs from the data's type, throws. With no match, SelectedItem becomes null and the
     // selection is cleared.
     ComboBox cb = ( ComboBox )bo.boundControl;
     object selectedItem = null;
     foreach ( object o in cb.Items ) {
      if ( o.GetType() == typeof( CKeyValuePair ) ) {
       CKeyValuePair kv = ( CKeyValuePair )o;
       if ( kv.Value.GetType() == da.value.GetType() ) {
        if ( da.value.GetType() == typeof( string ) ) {
         if ( ( string )da.value == ( string )kv.Value ) {
          selectedItem = o;
          break;
         }
         continue;
        }
        if ( da.value.GetType() == typeof( Int32 ) ) {
         if ( ( Int32 )da.value == ( Int32 )kv.Value ) {
          selectedItem = o;
          break;
         }
         continue;
        }
        if ( da.value == kv.Value ) {
         selectedItem = o;
         break;
        }
        continue;
       }
       throw new Exception( "Invalid ComboBox item.CKeyValuePair.value type: " + kv.Value.GetType().ToString() + " for DataAttribute " + da.name+" with the value type: "+ da.value.GetType().ToString() );
      }
      else
       throw new Exception( "Invalid ComboBox item type: " + o.GetType().ToString() + " of " + o.ToString() );
     }
     cb.SelectedItem = selectedItem;
     break;
    case BindingType.bindingType_da_MultiSZToEditableListBox:
     EditableListBox el_box = ( EditableListBox )bo.boundControl;
     if ( da.value.GetType() == typeof( string[] ) )
      el_box.Items = ( string[] )da.value;
     else
      throw new Exception( "Invalid DataAttribute Type for MultiSZToEditableListBox binding. DataAttribute: " + da.name );
     break;
    case BindingType.bindingType_da_MultiSZNameValuesToDGV:
     DataGridView gridDataValues = ( DataGridView )bo.boundControl;
     gridDataValues.Rows.Clear();
     if ( da.value.GetType() == typeof( string[] ) ) {
      foreach ( string sz in ( string[] )da.value ) {
       // The split happens at the first '=' only. "a=b=c" gives name "a" and value "b=c"; "a"
       // alone leaves the value cell null.
       string[] splitsz = sz.Split( new char[] { '=' } , 2 );
       object[] valuePair = new object[ 2 ];
       valuePair[ 0 ] = splitsz[ 0 ];
       if ( splitsz.Length > 1 ) valuePair[ 1 ] = splitsz[ 1 ];
       gridDataValues.Rows.Add( valuePair );
      }
     }
     else
      throw new Exception( "Invalid DataAttribute Type for " + bo.bindingType + " binding. DataAttribute: " + da.name );
     break;
    case BindingType.bindingType_dn_NameValuesToDGVrow:
     DataGridView gridDnValues = ( DataGridView )bo.boundControl;
     gridDnValues.Rows.Clear();
     foreach ( DataAttribute gda in dn.entries ) {
      // Entries marked for deletion or held as temporary are hidden, so the grid shows only the
      // live entries of the node.
      if ( ( gda.state != DataAttribute.State._DELETE ) && ( gda.state != DataAttribute.State._TEMP ) ) {
       object[] valuePair = new object[ 2 ];
       valuePair[ 0 ] = gda.name;
       valuePair[ 1 ] = gda.value;
       gridDnValues.Rows.Add( valuePair );
      }
     }
     break;
    case BindingType.bindingType_dn_NodeNameToText:
     t = ( TextBox )bo.boundControl;
     t.Text = dn.getRdn();
     break;
    case BindingType.bindingType_invalid:
     throw new Exception( "Invalid bindingType" );
    default:
     throw new NotImplementedException( "mapping of bindingtype: " + bo.bindingType.ToString() + " has not been implemented." );
   }
   // Raised after the control has been filled, for every binding type that did not throw.
   if ( ( UpdateControlFromDataEvent != null ) )
    UpdateControlFromDataEvent.Invoke( bo );
  }
  private MultiConfigDataAttribute tryGetMulticonfigDataAttribute( IDataAttribute da ) {
   return da as MultiConfigDataAttribute;
  }
  /// <summary>
  /// Copies the control's content into its data and reports the outcome through the submitted
  /// events. A subscriber to UpdateDataFromControlEvent replaces the built-in mapping completely.
  /// Its forceChange result is not used, and the submitted events then get a null old value.
  /// </summary>
  public void updateDataFromControl( Control sender ) {
   bool dataChanged = false;
   object dataValue = null;
   bool mustChangeMultiCfgData = false;
   if ( boundObjects.ContainsKey( sender ) ) {
    CBoundObject bo = boundObjects[ sender ];
    bool forceChange = false;
    if ( UpdateDataFromControlEvent != null ) {
     UpdateDataFromControlEvent.Invoke( bo , out forceChange , out dataChanged );
     RaiseDataSubmittedEvent( bo , dataChanged );
     return;
    }
    else {
     IDataAttribute da = bo.boundDataAttribute;
     object oldDataVal = null;
     MultiConfigDataAttribute mcda = tryGetMulticonfigDataAttribute( da );
     // Forces a write when the user edited the control while the active configuration has no value
     // of its own, even if the new value equals the one shown.
     if ( mcda != null )
      mustChangeMultiCfgData = ( selectedControlValueChanged && !mcda.isValueSetInActiveConfig );
     DataNode dn = bo.boundDataNode;
     TextBox t = null;
     switch ( bo.bindingType ) {
      case BindingType.bindingType_da_IntBitMaskBindArgsToChecked:
       if ( !getObjectType( bo.boundControl ).Equals( "System.Windows.Forms.CheckBox" ) &&
        !getObjectType( bo.boundControl ).Equals( "System.Windows.Forms.RadioButton" ) ) throw new Exception( "Unsupported Control Type \"" + getObjectType( bo.boundControl ) + "\" for BindingType \"" + bo.bindingType.ToString() + "\"" );
       if ( bo.boundControl is CheckBox ) {
        CheckBox c = ( CheckBox )bo.boundControl;
        if ( c.Checked ) {
         // Sets or clears only the masked bits. With a value of 6 and a mask of 1, checking gives
         // 7, and unchecking gives 6 & ~1 = 6, which is unchanged, so nothing is written.
         dataValue = ( int )da.value | bo.bindArguments;
        }
        else {
         dataValue = ( int )da.value & ~bo.bindArguments;
        }
        if ( mustChangeMultiCfgData || !( objectValuesEquals( da.value , dataValue ) ) ) {
         da.value = dataValue;
         // An attribute in the _NEW state stays _NEW; any other state becomes _MODIFIED once its
         // value is written.
         if ( da.state != DataAttribute.State._NEW )
          da.state = DataAttribute.State._MODIFIED;
         dataChanged = true;
        }
       }
       else {
        RadioButton c = ( RadioButton )bo.boundControl;
        if ( c.Checked ) {
         dataValue = ( int )da.value | bo.bindArguments;
        }
        else {
         dataValue = ( int )da.value & ~bo.bindArguments;
        }
        if ( mustChangeMultiCfgData || !( objectValuesEquals( da.value , dataValue ) ) ) {
         da.value = dataValue;
         if ( da.state != DataAttribute.State._NEW )
          da.state = DataAttribute.State._MODIFIED;
         dataChanged = true;
        }
       }
       break;
      case BindingType.bindingType_da_ValueToText:
       if ( !getObjectType( bo.boundControl ).Equals( "System.Windows.Forms.TextBox" ) ) throw new Exception( "Unsupported Control Type \"" + getObjectType( bo.boundControl ) + "\" for BindingType \"" + bo.bindingType.ToString() + "\"" );
       t = ( TextBox )bo.boundControl;
       da = bo.boundDataAttribute;
       // The type of the current value decides how the text is parsed. The 0x prefix is checked as
       // typed, so 0X text goes to intFromText here, unlike in the double-click handler.
       if ( da.value.GetType() == typeof( int ) ) {
        string txt = t.Text;
        if ( txt.StartsWith( "0x" ) )
         dataValue = ( int )CDataHelpers.UintFromHex( txt );
        else
         dataValue = CDataHelpers.intFromText( t.Text );
       }
       else
        if ( da.value.GetType() == typeof( string ) )
         dataValue = t.Text;
        else
         if ( da.value.GetType() == typeof( string[] ) )
          dataValue = t.Lines;
         else
          throw new Exception( "Invalid DataAttribute object Type for Text-mapping: " + getObjectType( da.value ) );
       if ( mustChangeMultiCfgData || !( objectValuesEquals( da.value , dataValue ) ) ) {
        dataChanged = true;
        // The previous value goes to DataSubmittedEvent2; in this branch it is not copied into
        // da.oldValue.
        oldDataVal = da.value;
        da.value = dataValue;
        if ( da.state != DataAttribute.State._NEW )
         da.state = DataAttribute.State._MODIFIED;
       }
       break;
      case BindingType.bindingType_da_MultiSZToEditableListBox:
       if ( !getObjectType( bo.boundControl ).Equals( "Solbetec.Controls.EditableListBox" ) ) throw new Exception( "Unsupported Control Type \"" + getObjectType( bo.boundControl ) + "\" for BindingType \"" + bo.bindingType.ToString() + "\"" );
       EditableListBox edLB = ( EditableListBox )bo.boundControl;
       da = bo.boundDataAttribute;
       if ( da.value.GetType() == typeof( string[] ) ) {
        dataChanged = false;
        string[] currentStrings = edLB.Items;
        if ( mustChangeMultiCfgData || !objectValuesEquals( da.value , currentStrings ) ) {
         dataChanged = true;
         da.oldValue = da.value;
         da.value = currentStrings;
         if ( da.state != DataAttribute.State._NEW )
          da.state = DataAttribute.State._MODIFIED;
        }
       }
       else
        throw new Exception( "Invalid DataAttribute Type for for BindingType \"" + bo.bindingType.ToString() + "\" DataAttribute: " + da.name );
       break;
      case BindingType.bindingType_da_MultiSZNameValuesToDGV:
       // Rows are joined back as "name=value". A row whose name cell is null is skipped, and a
       // null value gives "name=". The order matters, because the comparison with the stored array
       // goes by position.
       DataGridView gridDataValues = ( DataGridView )sender;
       List<string> newValues = new List<string>();
       foreach ( DataGridViewRow r in gridDataValues.Rows )
        if ( r.Cells[ 0 ].Value != null )
         newValues.Add( r.Cells[ 0 ].Value + "=" + r.Cells[ 1 ].Value );
       string[] strNewValues = newValues.ToArray();
       if ( mustChangeMultiCfgData || !objectValuesEquals( da.value , strNewValues ) ) {
        dataChanged = true;
        da.oldValue = da.value;
        da.value = strNewValues;
        if ( da.state != DataAttribute.State._NEW )
         da.state = DataAttribute.State._MODIFIED;
       }
       break;
      case BindingType.bindingType_da_ValueToComboBoxItemCKeyValuePairValue:
       ComboBox cb = ( ComboBox )bo.boundControl;
       CKeyValuePair kv = null;
       if ( cb.SelectedItem != null && cb.SelectedItem.GetType() == typeof( CKeyValuePair ) )
        kv = ( CKeyValuePair )cb.SelectedItem;
       // With no CKeyValuePair selected, an int attribute gets 0 and a string attribute gets "".
       if ( da.value.GetType() == typeof( Int32 ) )
        if ( kv == null ) dataValue = 0;
        else
         dataValue = ( Int32 )kv.Value;
       else
        if ( da.value.GetType() == typeof( string ) )
         if ( kv == null ) dataValue = "";
         else
          dataValue = ( string )kv.Value;
        else
         throw new Exception( "Invalid DataAttribute object Type for ComboBox-mapping: " + getObjectType( da.value ) );
       if ( mustChangeMultiCfgData || !( objectValuesEquals( da.value , dataValue ) ) ) {
        dataChanged = true;
        oldDataVal = da.value;
        da.value = dataValue;
        if ( da.state != DataAttribute.State._NEW )
         da.state = DataAttribute.State._MODIFIED;
       }
       break;
      // The grid is reconciled against the node in two passes. The first pass updates, revives or
      // retires the existing entries; the second creates an entry for each named row that the node
      // lacks.
      case BindingType.bindingType_dn_NameValuesToDGVrow:
       DataGridView gridDnValues = ( DataGridView )sender;
       foreach ( DataAttribute gda in dn.entries ) {
        bool foundName = false;
        foreach ( DataGridViewRow r in gridDnValues.Rows ) {
         if ( ( r.Cells[ 0 ].Value != null ) && ( r.Cells[ 0 ].Value.ToString() == gda.name ) ) {
          foundName = true;
          string val = "";
          if ( r.Cells[ 1 ].Value != null ) val = r.Cells[ 1 ].Value.ToString();
          // Compared as text, and a changed value is stored as a string whatever its type was
          // before.
          if ( gda.value.ToString() != val ) {
           gda.value = val;
           dataChanged = true;
          }
          // A _NEW entry stays _NEW. A _TEMP entry that reappears becomes _NEW, with its current
          // value as the baseline. Any other entry becomes _UNMODIFIED when its value matches
          // oldValue again, so reverting an edit clears the modified mark.
          if ( gda.state == DataAttribute.State._NEW )
           break;
          if ( gda.state == DataAttribute.State._TEMP ) {
           gda.oldValue = gda.value;
           gda.state = DataAttribute.State._NEW;
           break;
          }
          if ( objectValuesEquals( gda.oldValue , gda.value ) )
           gda.state = DataAttribute.State._UNMODIFIED;
          else
           gda.state = DataAttribute.State._MODIFIED;
          break;
         }
        }
        // An entry with no matching row is retired. New or temporary entries become _TEMP, and
        // stored ones become _DELETE. dataChanged is set even when the entry was already retired.
        if ( !foundName ) {
         dataChanged = true;
         if ( ( gda.state == DataAttribute.State._NEW ) || ( gda.state == DataAttribute.State._TEMP ) )
          gda.state = DataAttribute.State._TEMP;
         else
          gda.state = DataAttribute.State._DELETE;
        }
       }
       foreach ( DataGridViewRow r in gridDnValues.Rows ) {
        if ( r.Cells[ 0 ].Value != null ) {
         da = null;
         if ( !dn.tryGetEntryByName( r.Cells[ 0 ].Value.ToString() , out da ) ) {
          // The new attribute is built with dn as its first argument and state _NEW. An empty
          // value cell gives the value "".
          if ( r.Cells[ 1 ].Value == null )
           da = new DataAttribute( dn , r.Cells[ 0 ].Value.ToString() , "" , DataAttribute.State._NEW , true );
          else
           da = new DataAttribute( dn , r.Cells[ 0 ].Value.ToString() , r.Cells[ 1 ].Value.ToString() , DataAttribute.State._NEW , true );
          dataChanged = true;
         }
        }
       }
       break;
      case BindingType.bindingType_dn_NodeNameToText:
       t = ( TextBox )bo.boundControl;
       dn = bo.boundDataNode;
       // The node is renamed only when the text differs from its current name, and the old name
       // goes to DataSubmittedEvent2.
       if ( dn.getRdn() != t.Text ) {
        oldDataVal = dn.getRdn();
        dataChanged = true;
        dn.rename( t.Text );
       }
       break;
      case BindingType.bindingType_invalid:
       throw new Exception( "Invalid bindingType" );
      default:
       throw new NotImplementedException( "mapping of bindingtype: " + bo.bindingType.ToString() + " has not been implemented." );
     }
     // Both events fire after every write-back, with dataChanged telling listeners whether
     // anything was stored.
     if ( ( DataSubmittedEvent != null ) )
      this.DataSubmittedEvent( bo , dataChanged );
     if ( ( DataSubmittedEvent2 != null ) )
      DataSubmittedEvent2( bo , dataChanged , oldDataVal );
    }
   }
   else
    throw new Exception( "object: " + sender.GetType().ToString() + " name: " + ( ( Control )sender ).Name + " not found in boundObjects" );
  }
  /// <summary>
  /// Lets callers, and the UpdateDataFromControlEvent path, raise both submitted events. No old
  /// value is known here, so DataSubmittedEvent2 gets null.
  /// </summary>
  public void RaiseDataSubmittedEvent( CBoundObject bo, bool dataChanged ) {
   if( ( DataSubmittedEvent != null ) )
    this.DataSubmittedEvent( bo , dataChanged );
   if( ( DataSubmittedEvent2 != null ) )
    DataSubmittedEvent2( bo , dataChanged , null );
  }
 }

}
