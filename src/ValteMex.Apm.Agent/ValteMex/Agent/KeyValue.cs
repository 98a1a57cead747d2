/*
 * Holds a key and a value; ToString joins them with a colon, as in "a:b".
 */
namespace ValteMex.Agent
{
    public class KeyValue
    {
        private string key;
        private string value;

        public KeyValue(string k, string v)
        {
            key = k;
            value = v;
        }

        public override string ToString()
        {
            return key + ":" + value;
        }
    }
}
