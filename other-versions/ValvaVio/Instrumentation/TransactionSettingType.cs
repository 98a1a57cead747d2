/*
 * Transaction setting kinds; NotSet is -1, so a default-initialized value is Url, not NotSet.
 */
namespace ValvaVio.Instrumentation
{
    public enum TransactionSettingType
    {
        NotSet = -1,
        Url = 0,
        TransactionName = 1
    }
}
