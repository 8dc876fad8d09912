namespace WelriTro_3.Interfaces
{
    /// <summary>
    /// Published by a diagnostic log tab whenever it is shown or hidden. It lives here rather than
    /// in WelriTro_3.Enums, because the files that use it import this namespace and not that one.
    /// </summary>
    public enum DiagnosticTabState
    {
        AllHidden,
        AllVisible
    }
}
