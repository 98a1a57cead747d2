namespace ValvaVio.Instrumentation
{
    /// <summary>
    /// Possible choices for transaction setting type
    /// </summary>
    public enum TransactionSettingType
    {
        /// <summary>
        /// Transaction setting type not set
        /// </summary>
        NotSet = -1,

        /// <summary>
        /// Transaction setting type is url
        /// </summary>
        Url = 0,

        /// <summary>
        /// Transaction setting type is transaction name
        /// </summary>
        TransactionName = 1
    }
}
