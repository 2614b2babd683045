/*
 * Holds a string key with an object value, both settable after construction; ToString returns only
 * the key, so a list that displays items through ToString shows the key while the value travels
 * along.
 */
namespace Solbetec.Data
{
    /// <summary>KeyValue pair with explicit Key</summary>
    public class CKeyValuePair
    {
        private string _Key;
        private object _Value;

        public CKeyValuePair() : this("", null) { }
        public CKeyValuePair(string Key, object Value)
        {
            _Key = Key;
            _Value = Value;
        }

        public string Key
        {
            get { return _Key; }
            set { _Key = value; }
        }

        public object Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        public override string ToString()
        {
            return _Key;
        }
    }
}
