/*
 * Plain data holders for per-transaction settings. TransactionConfig carries a setting type,
 * switches for tracing and metrics, a sample rate, an extension list, two regexes and an ordered
 * list of GroupMatch entries, each pairing a group name with an index. Every member is a get/set
 * property with no validation.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ValvaVio.Instrumentation;

namespace ValvaVio.Agent
{
    public class GroupMatch
    {
        private string _groupName;
        public string GroupName
        {
            get { return _groupName; }
            set { _groupName = value; }
        }

        private int _groupIndex;
        public int GroupIndex
        {
            get { return _groupIndex; }
            set { _groupIndex = value; }
        }        
    }

    public class TransactionConfig
    {
        /// <summary>
        /// Starts as NotSet until a caller assigns a type.
        /// </summary>
        private TransactionSettingType _transactionSettingType = TransactionSettingType.NotSet;
        public TransactionSettingType TransactionSettingType
        {
            get { return _transactionSettingType; }
            set { _transactionSettingType = value; }
        }

        //Provided for API backwards compatibility. Not Used by the core tracing agent assembly.
        private string _applicationPool = string.Empty;
        public string ApplicationPool
        {
            get { return _applicationPool; }
            set { _applicationPool = value; }
        }

        /// <summary>
        /// Tracing and metrics both default to on, so a config that never sets them enables both.
        /// </summary>
        private bool _tracing = true;
        public bool Tracing
        {
            get { return _tracing; }
            set { _tracing = value; }
        }

        /// <summary>
        /// The lists start empty rather than null, but the setters accept any list, null included.
        /// </summary>
        private List<string> _extensionList = new List<string>();
        public List<string> ExtensionList
        {
            get { return _extensionList; }
            set { _extensionList = value; }
        }

        private Regex _regexGroupMatch;
        public Regex RegexGroupMatch
        {
            get { return _regexGroupMatch; }
            set { _regexGroupMatch = value; }
        }

        private Regex _regexPatternMatch;
        public Regex RegexPatternMatch
        {
            get { return _regexPatternMatch; }
            set { _regexPatternMatch = value; }
        }

        private List<GroupMatch> _transactionNameFormat = new List<GroupMatch>();
        public List<GroupMatch> TransactionNameFormat
        {
            get { return _transactionNameFormat; }
            set { _transactionNameFormat = value; }
        }

        private bool _metricsEnabled = true;
        public bool MetricsEnabled
        {
            get {  return _metricsEnabled; }
            set { _metricsEnabled = value; }
        }

        /// <summary>
        /// Defaults to -1 rather than zero, so an explicitly set zero rate stays distinct from an
        /// unset one.
        /// </summary>
        private int _sampleRate = -1;
        public int SampleRate
        {
            get { return _sampleRate;  }
            set { _sampleRate = value; }
        }

        
    }
}
