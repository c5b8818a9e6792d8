using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace WelneLor
{
    // El cliente del juego (Unreal Engine 5) dentro de la carpeta 'juego' de la instalación.
    public static class Juego
    {
        // El último juego abierto por el launcher.
        private static Process abierto;
        private static string carpetaAbierto;

        private static string CarpetaJuego(string carpeta)
        {
            return Path.GetFullPath(Path.Combine(carpeta, "juego")).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// True while the process that Abrir started has not exited, or while some process runs an
        /// exe from carpeta's juego folder (the launcher itself sits outside it).
        /// </summary>
        public static bool Abierto(string carpeta)
        {
            if (string.IsNullOrEmpty(carpeta)) return false;
            string juego = CarpetaJuego(carpeta);
            Process p = abierto;
            try
            {
                if (p != null && !p.HasExited && string.Equals(carpetaAbierto, juego, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
            foreach (Process otro in Process.GetProcesses())
            {
                try
                {
                    string exe = otro.MainModule.FileName;
                    if (exe != null && exe.StartsWith(juego, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }
                finally { otro.Dispose(); }
            }
            return false;
        }

        // El servidor forzado por el canal, o el del manifiesto.
        public static void Servidor(ManifiestoUE5 m, out string host, out int puerto)
        {
            Canal c = Canales.Actual;
            host = c.ServidorHost ?? m.servidor.host;
            puerto = c.ServidorHost != null ? c.ServidorPuerto : m.servidor.puerto;
        }

        /// <summary>
        /// Starts the manifest's exe with its argument template (or Config.ArgumentosPorDefecto)
        /// filled from the server and the settings; args is what it was given.
        /// </summary>
        public static Process Abrir(string carpeta, ManifiestoUE5 manifiesto, Ajustes ajustes, string versionLanzador, out string args)
        {
            string exe = Rutas.Resolver(Path.Combine(carpeta, "juego"), manifiesto.exe);
            string host; int puerto;
            Servidor(manifiesto, out host, out puerto);
            args = (string.IsNullOrEmpty(manifiesto.argumentos) ? Config.ArgumentosPorDefecto : manifiesto.argumentos)
                .Replace("{host}", host)
                .Replace("{puerto}", puerto.ToString(CultureInfo.InvariantCulture))
                .Replace("{ancho}", ajustes.Ancho.ToString(CultureInfo.InvariantCulture))
                .Replace("{alto}", ajustes.Alto.ToString(CultureInfo.InvariantCulture))
                .Replace("{modo}", ajustes.Modo == "completa" ? "-fullscreen" : "-windowed")
                .Replace("{calidad}", ajustes.Calidad.ToString(CultureInfo.InvariantCulture))
                .Replace("{idioma}", string.IsNullOrEmpty(ajustes.IdiomaJuego) ? ajustes.Idioma : ajustes.IdiomaJuego)
                .Replace("{lanzador}", versionLanzador);
            Process p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });
            carpetaAbierto = CarpetaJuego(carpeta);
            abierto = p;
            return p;
        }

        // El registro del juego, donde cuenta a qué servidores se conecta.
        public static string RutaRegistroJuego
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalteRia", "Saved", "Logs", "GalteRia.log");
            }
        }

        /// <summary>
        /// The servers of the game's log lines "[yyyy.MM.dd-HH.mm.ss:fff]…LogNet: Browse: host:port…"
        /// since desde; the file is read while the game holds it.
        /// </summary>
        public static List<string> ListaServidores(string ruta, DateTime desde)
        {
            List<string> r = new List<string>();
            try
            {
                if (!File.Exists(ruta)) return r;
                string texto;
                using (FileStream f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader l = new StreamReader(f, Encoding.UTF8))
                    texto = l.ReadToEnd();
                foreach (string linea in texto.Split('\n'))
                {
                    int i = linea.IndexOf("LogNet: Browse: ", StringComparison.Ordinal);
                    if (i < 0) continue;
                    DateTime cuando;
                    if (linea.StartsWith("[") && linea.Length > 20 && DateTime.TryParseExact(linea.Substring(1, 19),
                            "yyyy.MM.dd-HH.mm.ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out cuando)
                        && cuando.AddSeconds(1) < desde) continue;
                    string host = linea.Substring(i + 16).Trim().Split(' ', '/', '?')[0];
                    if (host.Length > 0 && !r.Contains(host)) r.Add(host);
                }
            }
            catch (Exception e) { Registro.Escribir("Registro del juego ilegible: " + e.Message); }
            return r;
        }
    }

    public static class NombresJuego
    {
        // Lo que se está instalando: el nombre de su región o, si no tiene, el juego base.
        public static string Parte(ManifiestoUE5 manifiesto, string archivo, string region, bool en)
        {
            RegionUE5 r = manifiesto != null && !string.IsNullOrEmpty(region) ? manifiesto.Region(region) : null;
            if (r != null) return en && !string.IsNullOrEmpty(r.en) ? r.en : r.nombre;
            return en ? "Base game" : "Juego base";
        }
    }
}
