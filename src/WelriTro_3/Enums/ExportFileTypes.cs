namespace WelriTro_3.Enums
{
    /// <summary>
    /// File types a chart is exported to. The order is the order of the filters in the export
    /// dialog, whose 1-based FilterIndex minus one is cast to this type.
    /// </summary>
    public enum ExportFileTypes
    {
        Png,
        Pdf,
        Svg,
        Xps
    }
}
