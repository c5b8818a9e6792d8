namespace WelneLor
{
    // Constantes de configuración del lanzador.
    internal static class Config
    {
        // Canal de actualización.
        public const string Canal = "beta";

        // Plantilla por defecto de argumentos de Unreal.
        // Sustituye {host}, {puerto}, {ancho}, {alto}, {modo}, {calidad}, {idioma} y {lanzador}.
        public const string ArgumentosPorDefecto =
            "-L2Servidor={host} -L2PuertoLogin={puerto} -ResX={ancho} -ResY={alto} {modo} -L2Calidad={calidad} -L2Idioma={idioma} -L2Lanzador={lanzador}";
    }
}
