/*
 * Presents a chain of same-named attributes, one per configuration profile from the default
 * profile to the modifying profile, as a single IDataAttribute. Reads of value, oldValue, dataType
 * and Flags take the last entry in the chain that is neither _TEMP nor _DELETE, so a value falls
 * back to earlier profiles. Writes of value, state and Flags always go to the last entry. The
 * constructor requires that last entry to belong to the profile tree whose root rDN equals
 * modifyingConfigName; CDataHelpers.CreateMultiConfigDataAttributeFromConfigs builds it that way.
 */
using System;
using System.Collections.Generic;

namespace Solbetec.Data
{
    public class MultiConfigDataAttribute : IDataAttribute
    {

        /// <summary>
        /// Ordered from the default profile first to the modifying profile last.
        /// </summary>
        LinkedList<DataAttribute> multiConfigAttributes;
        string modifyingConfigName;

        public MultiConfigDataAttribute(string attributeName, string modifyingConfigName, LinkedList<DataAttribute> dataAttributes)
        {
            multiConfigAttributes = dataAttributes;
            this.modifyingConfigName = modifyingConfigName;
            if (multiConfigAttributes.Last.Value == null) { throw new Exception("last list entry has a null-DataAttribute. (it must exist for modifying.)"); }
            if (multiConfigAttributes.Last.Value.containingDataNode.getRootRDN() != modifyingConfigName)
            { throw new Exception("modifyingConfigName isn't last list entry!"); }
        }
        /// <summary>
        /// Every entry in the chain carries the same name, so the last entry answers for all of
        /// them, and renaming is refused.
        /// </summary>
        public string name
        {
            get
            {
                return multiConfigAttributes.Last.Value.name;
            }
            set
            {
                throw new Exception("Must not change the name of a MultiConfigDataAttribute!!!");
            }
        }

        public int ConfigsCount { get { return multiConfigAttributes.Count; } }
        /// <summary>
        /// Counts steps back from the modifying profile to the first usable entry. For example,
        /// with default _UNMODIFIED, A _TEMP and B _TEMP it returns 2; 0 means the modifying
        /// profile holds the value itself, and int.MaxValue means no entry is usable.
        /// </summary>
        public int ActiveConfigDepth
        {
            get
            {
                LinkedListNode<DataAttribute> pointer = multiConfigAttributes.Last;
                int i = 0;
                do
                {
                    if (pointer.Value != null && pointer.Value.state != DataAttribute.State._TEMP && pointer.Value.state != DataAttribute.State._DELETE)
                    {
                        return i;
                    }
                    i++;
                    pointer = pointer.Previous;
                } while (pointer != null);
                return int.MaxValue;
            }
        }
        /// <summary>
        /// Gives the root rDN of the profile that supplies the value, or "" when every entry is
        /// _TEMP, _DELETE or null.
        /// </summary>
        public string ActiveConfigName
        {
            get
            {
                var last = getLastValidActiveDataAttribute();
                if (last == null) return "";
                return last.containingDataNode.getRootRDN();
            }
        }

        /// <summary>
        /// Same backward walk as ActiveConfigDepth, but it returns the entry instead of the step
        /// count.
        /// </summary>
        private DataAttribute getLastValidActiveDataAttribute()
        {
            LinkedListNode<DataAttribute> pointer = multiConfigAttributes.Last;
            do
            {
                if (pointer.Value != null && pointer.Value.state != DataAttribute.State._TEMP && pointer.Value.state != DataAttribute.State._DELETE)
                {
                    return pointer.Value;
                }
                pointer = pointer.Previous;
            } while (pointer != null);
            return null;
        }
        /// <summary>
        /// Looks only at the modifying profile's entry, not at any fallback.
        /// </summary>
        public bool isValueSetInActiveConfig
        {
            get
            {
                return multiConfigAttributes.Last.Value.state != DataAttribute.State._DELETE && multiConfigAttributes.Last.Value.state != DataAttribute.State._TEMP;
            }
        }

        public DataAttribute.State state
        {
            get
            {
                return multiConfigAttributes.Last.Value.state;
            }
            set
            {
                multiConfigAttributes.Last.Value.state = value;
            }
        }
        public object value
        {
            get
            {
                return
                getLastValidActiveDataAttribute().value;
            }
            set
            {
                // A write makes the modifying profile's entry usable: a _TEMP placeholder becomes
                // _NEW, and a _NEW entry stays _NEW whatever the value. Every other state, _DELETE
                // included, becomes _UNMODIFIED or _MODIFIED depending on oldValue. For example,
                // with oldValue 5, writing 7 gives _MODIFIED and writing 5 again gives
                // _UNMODIFIED.
                var da = multiConfigAttributes.Last.Value;
                if (da.state == DataAttribute.State._TEMP)
                {
                    da.state = DataAttribute.State._NEW;
                }
                else if (da.state != DataAttribute.State._NEW)
                {
                    // Values are compared by value, so setting the original value back counts as
                    // unmodified.
                    if (object.Equals(da.oldValue, value))
                    {
                        da.state = DataAttribute.State._UNMODIFIED;
                    }
                    else
                    {
                        da.state = DataAttribute.State._MODIFIED;
                    }
                }
                da.value = value;
            }
        }
        public object oldValue
        {
            get
            {
                return getLastValidActiveDataAttribute().oldValue;
            }
            set
            {
                throw new Exception("oldValue should not be set here... (I think)");
            }
        }
        public DataAttribute.DataType dataType
        {
            get
            {
                return getLastValidActiveDataAttribute().dataType;
            }
            set
            {
                throw new Exception("dataType should not be set here... (I think)");
            }
        }
        public object _newValue { get { throw new Exception("_newValue must not be used"); } set { throw new Exception("_newValue must not be used"); } }
        /// <summary>
        /// Reads come from the usable entry but writes go to the last one, so a flag set on a _TEMP
        /// placeholder is not visible through this property until that entry is used.
        /// </summary>
        public uint Flags
        {
            get
            {
                return getLastValidActiveDataAttribute().Flags;
            }
            set
            {
                multiConfigAttributes.Last.Value.Flags = value;
            }
        }


    }
}
