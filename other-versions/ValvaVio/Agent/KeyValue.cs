/*
 * Holds a key and value and prints them joined by a colon, so "a" and "b" give "a:b".
 */
namespace ValvaVio.Agent
{
    internal class KeyValue
    {
        private string key;
        private string value;

        public KeyValue(string k, string v)
        {
            key = k; value = v;
        }

        public override string ToString()
        {
            return key + ":" + value;
        }
    }
}
