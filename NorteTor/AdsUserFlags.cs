namespace NorteTor
{
    /// <summary>
    /// The directory's user-account-control flags, written as their int value into userAccountControl.
    /// </summary>
    [System.Flags]
    public enum AdsUserFlags
    {
        NormalAccount = 0x200
    }
}
