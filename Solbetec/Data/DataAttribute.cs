/*
 * Defines a named configuration value that lives in a DataNode and keeps both its current value
 * and its original value, plus a change state, a data type and flag bits. Every constructor
 * delegates to the full one, which stores the given value as both value and oldValue so later
 * writes can be compared against it. The shorter constructors default to state _TEMP, flags 0, and
 * not being added to the container.
 */
using System;

namespace Solbetec.Data
{
    public interface IDataAttribute
    {
        string name { set; get;  }
        object value { set; get; }
        object oldValue { set; get; }
        DataAttribute.State state { set; get; }
        DataAttribute.DataType dataType { set; get; }
        uint Flags { set; get; }


    }

    public class DataAttribute : IDataAttribute
    {

        /// <summary>
        /// The named members start at 1, so an attribute whose data type was never set holds 0,
        /// which matches no member.
        /// </summary>
        public enum DataType { _INT32 = 1, _UINT32 = 2, _STRING = 3, _BINARY = 4 }
        public enum State{_UNMODIFIED, _MODIFIED, _NEW, _DELETE, _TEMP}

        private string _name;
        public object _newValue;
        private object _value;
        private object _oldValue;

        private State _state;
        private DataType _dataType;
        /// <summary>
        /// Holds the ConfigFlags bits (Hidden, NoDefaultValue) that CDataHelpers checks before
        /// creating defaults.
        /// </summary>
        private uint _flags = 0;

        /// <summary>
        /// Set by the constructor even when the attribute is not added to that node's entries;
        /// DataNode.addEntry fills it only when it is null.
        /// </summary>
        public DataNode containingDataNode;


        public string name { set { _name = value; } get { return _name; } }
        public object value { set { _value = value; } get { return _value; } }
        public object oldValue { set { _oldValue = value; } get { return _oldValue; } }
        public State state { set { _state = value; } get { return _state; } }
        public DataType dataType { set { _dataType = value; } get { return _dataType; } }
        public uint Flags { get { return _flags; } set { _flags = value; } }



        /// <summary>
        /// Puts this in dnContainer.entries only when AddToDN is true, with no check for a
        /// duplicate name; otherwise the caller has to add it, as CDataHelpers does with
        /// entries.Add.
        /// </summary>
        public DataAttribute(DataNode dnContainer, string name, object value, State state, uint flags, bool AddToDN)
        {
            this.containingDataNode = dnContainer;
            this.name = name;
            this.oldValue = value;
            this.value = value;
            this.state = state;
            this.Flags = flags;

            if (AddToDN)
            {
                dnContainer.entries.Add(this);
            }

        }
        /// <summary>
        /// This constructor and the next one mark the attribute _TEMP, the state that multi-profile
        /// reads skip.
        /// </summary>
        public DataAttribute(DataNode dnContainer, string name, object value, uint flags)
            : this(dnContainer, name, value, State._TEMP, flags, false) { }
        public DataAttribute(DataNode dnContainer, string name, object value)
            : this(dnContainer, name, value, State._TEMP, 0, false) { }


        public DataAttribute(DataNode dnContainer, string name, object value, State state)
            : this(dnContainer, name, value, state, 0, false) { }
        public DataAttribute(DataNode dnContainer, string name, object value, State state, uint flags)
            : this(dnContainer, name, value, state, flags, false) { }
        public DataAttribute(DataNode dnContainer, string name, object value, State state, bool AddToDN)
            : this(dnContainer, name, value, state, 0, AddToDN) { }

        /// <summary>
        /// A null value or oldValue is printed as empty text by string concatenation.
        /// </summary>
        public override string ToString()
        {
            return name + "=" + value + " old:" + oldValue;
        }
    }
}
