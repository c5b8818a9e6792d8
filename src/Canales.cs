using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelneLor
{
    // Un canal de descargas: de dónde baja y a qué servidor juega.
    public sealed class Canal
    {
        public string Id, Origen;
        public bool Publico, EsBeta;
        // Servidor forzado por canal.ini; null = el del manifiesto.
        public string ServidorHost;
        public int ServidorPuerto;
    }

    /// <summary>
    /// The two channels: "beta" (public downloads, no key) and "lab" (private downloads behind the
    /// tester key). The channel comes from --canal, else canal.ini in Datos.Carpeta, else
    /// Config.Canal; canal.ini may also set origen= (the download web) and servidor=host:puerto.
    /// </summary>
    public static class Canales
    {
        private const string Dominio = "welnelor.example";
        private static Canal actual;
        public static string Fuente;
        public static string Avisos;

        public static Canal Actual
        {
            get { if (actual == null) Elegir(null); return actual; }
        }

        public static void Elegir(string arg)
        {
            string id = Config.Canal, origen = null, host = null;
            int puerto = 0;
            Fuente = "por defecto";
            List<string> avisos = new List<string>();
            string ini = Path.Combine(Datos.Carpeta, "canal.ini");
            try
            {
                if (File.Exists(ini))
                    foreach (string linea in File.ReadAllLines(ini, Encoding.UTF8))
                    {
                        int igual = linea.IndexOf('=');
                        if (igual <= 0 || linea.StartsWith(";")) continue;
                        string clave = linea.Substring(0, igual).Trim().ToLowerInvariant();
                        string valor = linea.Substring(igual + 1).Trim();
                        Uri u;
                        int i = valor.LastIndexOf(':');
                        if (clave == "canal" && Conocido(valor)) { id = valor; Fuente = "canal.ini"; }
                        else if (clave == "origen" && Uri.TryCreate(valor, UriKind.Absolute, out u)
                                 && (u.Scheme == "http" || u.Scheme == "https"))
                            origen = valor.TrimEnd('/') + "/";
                        else if (clave == "servidor" && i > 0 && int.TryParse(valor.Substring(i + 1), out puerto)
                                 && puerto > 0 && puerto < 65536)
                            host = valor.Substring(0, i);
                        else avisos.Add(linea.Trim());
                    }
            }
            catch (Exception e) { avisos.Add("canal.ini ilegible: " + e.Message); }
            if (arg != null)
            {
                if (Conocido(arg)) { id = arg; Fuente = "--canal"; }
                else avisos.Add("--canal " + arg);
            }
            actual = new Canal
            {
                Id = id,
                EsBeta = id == "beta",
                Publico = id == "beta",
                Origen = origen ?? "https://descargas." + Dominio + "/" + id + "/",
                ServidorHost = host,
                ServidorPuerto = host != null ? puerto : 0
            };
            Avisos = string.Join("; ", avisos.ToArray());
        }

        private static bool Conocido(string id) { return id == "beta" || id == "lab"; }

        // La Beta solo juega en servidores del dominio del juego.
        public static bool ServidorDeLaBeta(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            host = host.ToLowerInvariant();
            return host == Dominio || host.EndsWith("." + Dominio);
        }
    }
}
