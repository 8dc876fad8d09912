namespace DeviceConfigurator.Enums
{
    /// <summary>
    /// Order numbers of the device's record functions, as compared with an order holder's
    /// OrderNumber.
    /// </summary>
    public enum FunctionNumber
    {
        ReadRangeOperation3Arguments = 68
    }
}
