using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WelneLor;
using Xunit;

// Las pruebas cambian variables del proceso (XDG_DATA_HOME) y estado estático: una a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelneLor.Pruebas
{
    /// <summary>
    /// One test's world: a data folder of its own, a small game published with the stand-in
    /// download web of stubs/ (chunks of 1 KiB; regions base, norte and sur) served on 127.0.0.1,
    /// and canal.ini pointing the launcher at it.
    /// </summary>
    public sealed class Entorno : IDisposable
    {
        public static readonly string Raiz = Subir(AppDomain.CurrentDomain.BaseDirectory);
        public static string Stubs { get { return Path.Combine(Raiz, "stubs"); } }
        public readonly string Dir, Juego, Sitio;
        public int PuertoWeb, PuertoJuego;
        private Process web;
        private readonly List<Lanzador> lanzadores = new List<Lanzador>();

        private static string Subir(string d)
        {
            while (!File.Exists(Path.Combine(d, "stubs", "web.py"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public Entorno(string canal = "beta", string clave = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "welnelor-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Juego = Path.Combine(Dir, "fuente", "juego");
            Sitio = Path.Combine(Dir, "sitio");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "datos"));
            Environment.SetEnvironmentVariable("JUEGO_FALSO_SALIDA", "1:0");
            Environment.SetEnvironmentVariable("VCREDIST_FALSO_CODIGO", null);
            Red.Autorizacion = null;
            Red.LimiteBps = 0;
            Archivo("GalteRia/Content/Paks/base.pak", 4096, 1);
            Archivo("GalteRia/Content/Paks/norte.pak", 2048, 2);
            Archivo("GalteRia/Content/Paks/sur.pak", 1024, 3);
            Archivo("GalteRia/Config/DefaultGame.ini", 100, 4);
            File.WriteAllText(Path.Combine(Dir, "fuente", "noticias.json"),
                "{\"noticias\":[{\"fecha\":\"2026-12-12\",\"es\":\"Noticia de la web\",\"en\":\"News from the web\"}]}");
            File.WriteAllText(Path.Combine(Dir, "fuente", "juego.json"), "{\"version\":\"1.0.0\",\"juego\":\"juego\",\"trozo\":1024," +
                "\"exe\":\"GalteRia/Binaries/Win64/GalteRia-Win64-Shipping.exe\",\"exe_de\":\"" + Path.Combine(Stubs, "bin", "JuegoFalso.exe") + "\"," +
                "\"servidor\":{\"nombre\":\"Gardavex\",\"host\":\"login.welnelor.example\",\"puerto\":2106},\"noticias\":\"noticias.json\"," +
                "\"prerrequisitos\":[{\"id\":\"vcredist-x64\",\"archivo\":\"" + Path.Combine(Stubs, "bin", "VcRedistFalso.exe") + "\",\"ruta\":\"prerrequisitos/vc_redist.x64.exe\"}]," +
                "\"regiones\":[" + Region("base", "Aden", true, true) + "," + Region("norte", "Tierras del norte", false, true) + "," +
                Region("sur", "Islas del sur", false, false) + "]}");
            Publicar("1.0.0", "--canal", canal);
            Servir(clave);
            CanalIni(canal);
        }

        private static string Region(string id, string nombre, bool obligatoria, bool defecto)
        {
            return "{\"id\":\"" + id + "\",\"nombre\":\"" + nombre + "\",\"en\":\"\",\"obligatoria\":" + (obligatoria ? "true" : "false") +
                ",\"defecto\":" + (defecto ? "true" : "false") + ",\"prefijo\":\"GalteRia/Content/Paks/" + id + "\"}";
        }

        public string Datos { get { return Path.Combine(Dir, "datos", "WelneLor"); } }
        public string Instalacion { get { return Path.Combine(Dir, "WelneLor"); } }

        // Un archivo del juego de bytes al azar (no se comprimen: se sirven tal cual).
        public void Archivo(string rel, int tam, int semilla)
        {
            string f = Path.Combine(Juego, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            var b = new byte[tam];
            new Random(semilla).NextBytes(b);
            File.WriteAllBytes(f, b);
        }

        private static string Python(params string[] args)
        {
            var p = Process.Start(new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true });
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return salida;
        }

        public void Publicar(string version, params string[] extra)
        {
            Python(new[] { Path.Combine(Stubs, "web.py"), "publicar", Path.Combine(Dir, "fuente", "juego.json"), Sitio, "--version", version }
                .Concat(extra).ToArray());
        }

        public void Servir(string clave = null)
        {
            web = Process.Start(new ProcessStartInfo("python3", "-u \"" + Path.Combine(Stubs, "web.py") + "\" servir \"" + Sitio + "\""
                + (clave != null ? " --clave " + clave : "")) { UseShellExecute = false, RedirectStandardOutput = true });
            string[] p = web.StandardOutput.ReadLine().Split(' ');
            PuertoWeb = int.Parse(p[1]);
            PuertoJuego = int.Parse(p[3]);
        }

        // La web de descargas (y con ella el servidor del juego) deja de responder.
        public void Parar()
        {
            if (web != null && !web.HasExited) { web.Kill(); web.WaitForExit(); }
        }

        public void CanalIni(string canal)
        {
            Directory.CreateDirectory(Datos);
            File.WriteAllText(Path.Combine(Datos, "canal.ini"), "canal=" + canal + "\norigen=http://127.0.0.1:" + PuertoWeb
                + "/\nservidor=127.0.0.1:" + PuertoJuego + "\n");
            Canales.Elegir(null);
        }

        /// <summary>A launcher as Program makes it (without shortcuts or prerequisites), joined to v.</summary>
        public Lanzador Lanzador(Vista v)
        {
            var l = new Lanzador(Ajustes.Cargar()) { SinAccesos = true, SinPrerrequisitos = true };
            l.Conectar(v);
            lanzadores.Add(l);
            return l;
        }

        /// <summary>Installs into Instalacion and waits until everything chosen is in place.</summary>
        public Lanzador Instalado(Vista v)
        {
            var l = Lanzador(v);
            l.Arrancar();
            Esperar(() => l.Ahora.Modo == "instalar" && l.Manifiesto != null);
            l.Instalar(Instalacion);
            Esperar(() => l.Ahora.Modo == "aldia" && !l.Ocupado);
            return l;
        }

        public static void Esperar(Func<bool> condicion, int ms = 30000)
        {
            var reloj = Stopwatch.StartNew();
            while (!condicion() && reloj.ElapsedMilliseconds < ms) Thread.Sleep(20);
            Assert.True(condicion(), "no se llegó al estado esperado");
        }

        public string Registro { get { return File.ReadAllText(WelneLor.Registro.Ruta); } }

        public string Huella(string carpeta, string rel)
        {
            return WelneLor.Huella.DeArchivo(Path.Combine(carpeta, "juego", rel), null, null);
        }

        public void Dispose()
        {
            foreach (var l in lanzadores) l.Parar();
            Parar();
        }
    }

    /// <summary>A view that records what the launcher tells it; EnInterfaz runs at once.</summary>
    public sealed class Vista : IVista
    {
        public readonly List<string> Avisos = new List<string>();
        public readonly List<string> Claves = new List<string>();
        public readonly List<string> Servidores = new List<string>();
        public readonly List<bool> Ocultaciones = new List<bool>();
        public List<Noticia> UltimasNoticias;
        public bool Cerrada;
        public string Carpeta;

        public void Ajustes(Ajustes a, string versionLanzador, List<Resolucion> resoluciones) { }
        public void Situacion(Situacion s) { }
        public void Servidor(string estado, string nombre, int ms, int jugadores) { lock (this) Servidores.Add(estado + " " + nombre + " " + (ms >= 0) + " " + jugadores); }
        public void Noticias(List<Noticia> lista) { UltimasNoticias = lista; }
        public void Aviso(string clave, string detalle) { lock (this) Avisos.Add(clave + (detalle != null ? ":" + detalle : "")); }
        public void Clave(bool guardada, string error, string detalle) { lock (this) Claves.Add(guardada + " " + error); }
        public void Ocultar(bool ocultar) { lock (this) Ocultaciones.Add(ocultar); }
        public void Cerrar() { Cerrada = true; }
        public void Traer() { }
        public void EnInterfaz(Action a) { a(); }
        public string ElegirCarpeta(string actual) { return Carpeta; }
        public bool Hay(List<string> lista, string x) { lock (this) return lista.Contains(x); }
    }
}
