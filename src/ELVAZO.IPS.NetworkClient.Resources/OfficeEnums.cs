namespace ELVAZO.NetworkClient.Resources
{
    public enum OfficeBitVersion
    {
        BitVersion32 = 0,
        BitVersion64 = 1
    }

    /// <summary>
    /// Name + ".Application" ergibt die ProgID
    /// </summary>
    public enum OfficeApplicationType
    {
        Word,
        Excel,
        Outlook
    }
}
