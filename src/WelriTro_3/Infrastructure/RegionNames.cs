namespace WelriTro_3.Infrastructure
{
    /// <summary>
    /// Nombres de las regiones de la aplicación
    /// </summary>
    public class RegionNames
    {
        #region Regiones

        /// <summary>
        /// Nombre de la región principal
        /// </summary>
        public static string MainContentRegionName = "MainContentRegion";
        /// <summary>
        /// Nombre de la región del arbol de los dispositivos
        /// </summary>
        public static string DevicesTreeRegionName = "DevicesTreeRegion";
        /// <summary>
        /// Nombre de la región para la barra de hererramientas
        /// </summary>
        public static string RibbonRegionName = "RibbonContentRegion";
        /// <summary>
        /// Nombre de la región para la tabla sinóptica
        /// </summary>
        public static string SynopticTableRegionName = "SynopticTableRegion";
        /// <summary>
        /// Nombre de la región para el sistema diagnótico
        /// </summary>
        public static string DiagnosticsRegionName = "DiagnosticsRegion";
        #endregion
    }

}
