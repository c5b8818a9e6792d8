using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace WelneLor
{
    public static class Datos
    {
        // Carpeta de los datos del launcher (ajustes y registro).
        public static string Carpeta { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelneLor"); } }

        public static bool FueraDePantalla { get { return false; } }
        public static bool MudoPorPruebas { get { return false; } }

        public static string InstalacionPorDefecto
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WelneLor"); }
        }
    }

    public static class Registro
    {
        static readonly object cerrojo = new object();
        public static string Ruta { get { return Path.Combine(Datos.Carpeta, "registro.txt"); } }

        public static void Escribir(string texto)
        {
            // Logging failures are swallowed, so a call to Escribir never throws back into the
            // caller. This matters because Cargar and Guardar log from inside their own catch
            // blocks.
            try
            {
                // The lock serializes threads of this process, so the size check, the rotation and
                // the append run as one step.
                lock (cerrojo)
                {
                    Directory.CreateDirectory(Datos.Carpeta);
                    string ruta = Ruta;
                    // The log rotates once it passes 512 KiB (524,288 bytes). Only one older file
                    // is kept, so each rotation overwrites the previous "registro-anterior.txt".
                    if (File.Exists(ruta) && new FileInfo(ruta).Length > 512 * 1024)
                    {
                        string rota = Path.Combine(Datos.Carpeta, "registro-anterior.txt");
                        if (File.Exists(rota)) File.Delete(rota);
                        File.Move(ruta, rota);
                    }
                    File.AppendAllText(ruta, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + texto + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    // Ajustes del launcher. Se guardan en %LocalAppData% y se pueden cambiar en Ajustes.
    public sealed class Ajustes
    {
        readonly string ruta;
        public string Idioma = "es";          // idioma del launcher (es|en)
        public string IdiomaJuego = "";       // idioma del cliente; vacío = el del launcher
        public bool IdiomaElegido;            // el usuario lo eligió (o el primer arranque ya se hizo)
        public bool Video = true;             // vídeos de la intro
        public bool Silencio;                 // cliente silencioso
        /// <summary>
        /// Marca que el ajuste de sonido antiguo ya se revisó, para corregirlo una sola vez en quien lo tuviera.
        /// </summary>
        public bool SonidoRevisado;
        public string Carpeta = "";           // carpeta de instalación del cliente; vacío = la de por defecto
        public int Ancho;
        public int Alto;
        public string Modo = "ventana";
        public string AlJugar = "minimizar";  // qué hace el launcher al abrir el juego
        public int Calidad = 2;               // 0 mínima, 1 baja, 2 media, 3 alta
        public int LimiteJuego = 12;          // límite de descarga con el juego abierto, en MB/s; 0 = sin límite
        public static readonly string[] Modos = { "ventana", "completa" };

        /// <summary>Valores del límite de descarga con el juego abierto, en MB/s. 0 desactiva el límite.</summary>
        public static readonly int[] Limites = { 0, 4, 8, 12, 25, 50 };
        public string Regiones;               // regiones marcadas, separadas por comas

        Ajustes(string ruta) { this.ruta = ruta; }

        /// <summary>Idioma de Windows del usuario: si es español, catalán, gallego o vasco, el del launcher es español; en cualquier otro, inglés.</summary>
        public static string IdiomaDeWindows()
        {
            string c;
            try { c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; } catch { c = "es"; }
            c = c.ToLowerInvariant();
            return (c == "es" || c == "ca" || c == "gl" || c == "eu") ? "es" : "en";
        }

        public static Ajustes Cargar()
        {
            Ajustes r = new Ajustes(Path.Combine(Datos.Carpeta, "ajustes.ini"));
            // Por defecto el del idioma de Windows; si el usuario lo cambió, prevalece lo guardado.
            r.Idioma = IdiomaDeWindows();
            bool existia = false, teniaElegido = false, teniaJuego = false;
            try
            {
                // A file of 64 KiB or more is not read at all. Every setting then keeps its
                // default, though Idioma still follows Windows.
                if (File.Exists(r.ruta) && new FileInfo(r.ruta).Length < 64 * 1024)
                {
                    existia = true;
                    foreach (string linea in File.ReadAllLines(r.ruta, Encoding.UTF8))
                    {
                        int igual = linea.IndexOf('=');
                        // Lines with no '=' or with '=' as the first character are skipped, as are
                        // lines starting with ';'. Unknown keys and out-of-range values are also
                        // ignored, so the field keeps its previous value.
                        if (igual <= 0 || linea.StartsWith(";")) continue;
                        string clave = linea.Substring(0, igual).Trim().ToLowerInvariant();
                        string valor = linea.Substring(igual + 1).Trim();
                        string vMin = valor.ToLowerInvariant();
                        if (clave == "idioma" && (vMin == "es" || vMin == "en")) r.Idioma = vMin;
                        else if (clave == "idioma_elegido") { teniaElegido = true; r.IdiomaElegido = vMin == "1"; }
                        else if (clave == "idioma_juego" && (vMin == "es" || vMin == "en")) { teniaJuego = true; r.IdiomaJuego = vMin; }
                        else if (clave == "video") r.Video = !(vMin == "0" || vMin == "no");
                        else if (clave == "silencio") r.Silencio = vMin == "1" || vMin == "si";
                        else if (clave == "sonido_revisado") r.SonidoRevisado = vMin == "1";
                        else if (clave == "carpeta") r.Carpeta = CarpetaValida(valor) ? valor : "";
                        else if (clave == "ancho" && int.TryParse(valor, out int ancho) && ancho >= 640 && ancho <= 7680) r.Ancho = ancho;
                        else if (clave == "alto" && int.TryParse(valor, out int alto) && alto >= 480 && alto <= 4320) r.Alto = alto;
                        else if (clave == "modo" && Modos.Contains(vMin)) r.Modo = vMin;
                        else if (clave == "al_jugar" && (vMin == "minimizar" || vMin == "cerrar")) r.AlJugar = vMin;
                        else if (clave == "calidad" && int.TryParse(valor, out int calidad) && calidad >= 0 && calidad <= 3) r.Calidad = calidad;
                        else if (clave == "limite_juego" && int.TryParse(valor, out int limite) && Limites.Contains(limite)) r.LimiteJuego = limite;
                        else if (clave == "regiones" && valor.Length <= 4000 && valor.All(ch => (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_' || ch == ',')) r.Regiones = valor;
                    }
                }
            }
            // Unreadable counts as missing, so the defaults are never saved over the file.
            catch (Exception ex) { existia = false; Registro.Escribir("No se pudieron leer los ajustes: " + ex.Message); }
            // Ajustes antiguos (de antes de que existiera «idioma_elegido»): si ya había idioma guardado, no
            // se vuelve a preguntar; y el idioma del juego arranca como el elegido.
            if (existia && !teniaElegido) { r.IdiomaElegido = true; if (!teniaJuego) r.IdiomaJuego = r.Idioma; }
            // If either dimension is missing or out of range, both are replaced together, so a
            // saved width is never paired with a computed height.
            if (r.Ancho == 0 || r.Alto == 0) { Resolucion por = Resolucion.PorDefecto(); r.Ancho = por.Ancho; r.Alto = por.Alto; }
            // Una sola vez: corregir «silencio=1» que se guardaba por defecto en versiones anteriores.
            if (!r.SonidoRevisado)
            {
                // The old value is read before it is reset, so the log line is written only for
                // users who actually had silencio=1.
                bool silencioAntiguo = r.Silencio;
                r.Silencio = false;
                r.SonidoRevisado = true;
                // With no settings file on disk nothing is written here. A first run creates the
                // file only when Guardar is called elsewhere.
                if (existia)
                {
                    if (silencioAntiguo) Registro.Escribir("Sonido: el ajuste «silencio» venía de una versión anterior; se vuelve a activar una vez.");
                    r.Guardar();
                }
            }
            return r;
        }

        /// <summary>Carpeta válida: ruta absoluta de hasta 180 caracteres, que no sea una raíz y sin caracteres no válidos.</summary>
        public static bool CarpetaValida(string c)
        {
            if (string.IsNullOrEmpty(c) || c.Length > 180) return false;
            try
            {
                if (!Path.IsPathRooted(c)) return false;
                string n = Path.GetFullPath(c);
                // A full path of three characters or fewer is a drive root such as "C:\", which is
                // rejected.
                if (n.Length <= 3) return false;
                foreach (char bad in Path.GetInvalidPathChars()) if (n.IndexOf(bad) >= 0) return false;
                return true;
            }
            catch { return false; }
        }

        public void Guardar()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                // The full content goes to ".nuevo" first. If that write fails, the existing
                // ajustes.ini is left untouched.
                string tmp = ruta + ".nuevo";
                File.WriteAllText(tmp,
                    "; Ajustes del launcher de L2 Gardavex Returns (cliente UE5)\r\n" +
                    "idioma=" + Idioma + "\r\n" +
                    "idioma_elegido=" + (IdiomaElegido ? "1" : "0") + "\r\n" +
                    (IdiomaJuego.Length > 0 ? "idioma_juego=" + IdiomaJuego + "\r\n" : "") +
                    "video=" + (Video ? "1" : "0") + "\r\n" +
                    "silencio=" + (Silencio ? "1" : "0") + "\r\n" +
                    "sonido_revisado=1\r\n" +
                    "al_jugar=" + AlJugar + "\r\n" +
                    "carpeta=" + Carpeta + "\r\n" +
                    "ancho=" + Ancho.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "alto=" + Alto.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "modo=" + Modo + "\r\n" +
                    "calidad=" + Calidad.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "limite_juego=" + LimiteJuego.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    (Regiones != null ? "regiones=" + Regiones + "\r\n" : ""),
                    new UTF8Encoding(false));
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(tmp, ruta);
            }
            catch (Exception ex) { Registro.Escribir("No se pudieron guardar los ajustes: " + ex.Message); }
        }
    }

    public struct Resolucion
    {
        public int Ancho, Alto;
        public Resolucion(int a, int b) { Ancho = a; Alto = b; }
        public override string ToString() { return Ancho.ToString(CultureInfo.InvariantCulture) + "x" + Alto.ToString(CultureInfo.InvariantCulture); }

        static Resolucion Pantalla()
        {
            try
            {
                Rectangle r = Screen.PrimaryScreen.Bounds;
                // If the screen is smaller than 640x480 or cannot be queried, 1920x1080 is
                // assumed.
                if (r.Width >= 640 && r.Height >= 480) return new Resolucion(r.Width, r.Height);
            }
            catch { }
            return new Resolucion(1920, 1080);
        }

        // Resoluciones habituales de monitor, hasta la de la pantalla del usuario.
        static readonly int[][] Comunes = {
            new[] {1280, 720}, new[] {1366, 768}, new[] {1600, 900}, new[] {1920, 1080},
            new[] {2560, 1080}, new[] {2560, 1440}, new[] {3440, 1440}, new[] {3840, 2160} };

        public static List<Resolucion> Lista()
        {
            Resolucion max = Pantalla();
            List<Resolucion> r = Comunes.Where(c => c[0] <= max.Ancho && c[1] <= max.Alto)
                                       .Select(c => new Resolucion(c[0], c[1])).ToList();
            // The screen's own size is added when it is not a common one. For example, a 1680x1050
            // screen yields 1280x720, 1366x768, 1600x900 and 1680x1050.
            if (!r.Any(x => x.Ancho == max.Ancho && x.Alto == max.Alto)) r.Add(max);
            // The list is sorted by pixel count, smallest first. PorDefecto relies on this,
            // keeping the last entry that fits.
            return r.OrderBy(x => x.Ancho * x.Alto).ToList();
        }

        /// <summary>La resolución por defecto: la mayor de la lista que quepa en el 86 % de la pantalla; si ninguna cabe, 1280x720.</summary>
        public static Resolucion PorDefecto()
        {
            Resolucion max = Pantalla();
            Resolucion mejor = new Resolucion(1280, 720);
            // For a 1920x1080 screen the bounds are 1651.2 x 928.8, so the result is 1600x900. A
            // 1366x768 screen gives bounds of 1174.76 x 660.48, where nothing fits, so it stays
            // 1280x720.
            foreach (Resolucion r in Lista()) if (r.Ancho <= max.Ancho * 0.86 && r.Alto <= max.Alto * 0.86) mejor = r;
            return mejor;
        }
    }

    /// <summary>JSON mínimo de salida.</summary>
    public static class Json
    {
        public static string Texto(string s)
        {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        public static string Valor(object v)
        {
            if (v == null) return "null";
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is int || v is long) return Convert.ToString(v, CultureInfo.InvariantCulture);
            // A double is written with at most three decimals and a '.' separator. For example,
            // 1.23456 becomes "1.235" and 2.0 becomes "2".
            if (v is double) return ((double)v).ToString("0.###", CultureInfo.InvariantCulture);
            // A RawJson value is inserted as is, with no escaping. It must already be valid JSON.
            if (v is RawJson) return ((RawJson)v).Valor;
            return Texto(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        public static string Objeto(params object[] pares)
        {
            StringBuilder sb = new StringBuilder("{");
            // Arguments are read as key/value pairs, and an unpaired trailing argument is ignored.
            // Each key is cast to string, so a key of any other type throws InvalidCastException.
            for (int i = 0; i + 1 < pares.Length; i += 2)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Texto((string)pares[i])).Append(':').Append(Valor(pares[i + 1]));
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Each element must already be serialized JSON. The result is a RawJson so that Objeto
        /// will not quote it again.
        /// </summary>
        public static RawJson Lista(IEnumerable<string> elementosJson) { return new RawJson("[" + string.Join(",", elementosJson.ToArray()) + "]"); }
    }

    public sealed class RawJson { public readonly string Valor; public RawJson(string valor) { Valor = valor; } }

    public static class Formato
    {
        /// <summary>Un detalle de falta de sitio ("falta|libre|unidad") se vuelve una frase legible;
        /// cualquier otro detalle se devuelve tal cual viene.</summary>
        public static string SinSitio(string detalle, string idioma)
        {
            string[] t = (detalle ?? "").Split('|');
            long falta, libre;
            // The message is rewritten only when there are exactly three fields and the first two
            // parse as long. Otherwise the input comes back unchanged, including null.
            if (t.Length == 3 && long.TryParse(t[0], out falta) && long.TryParse(t[1], out libre))
            {
                if (idioma == "en") return "Not enough space on disk " + t[2] + ". " + Bytes(falta, idioma) + " needed, " + Bytes(libre, idioma) + " free. Free some space and press Retry.";
                return "Falta sitio en el disco " + t[2] + ". Hacen falta " + Bytes(falta, idioma) + " y hay " + Bytes(libre, idioma) + " libres. Libera espacio y pulsa Reintentar.";
            }
            return detalle;
        }

        /// <summary>Bytes en GB, MB, KB o B, con el formato numérico del idioma.</summary>
        public static string Bytes(long b, string idioma)
        {
            CultureInfo ci = idioma == "en" ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("es-ES");
            // Units are decimal (1 GB = 10^9 bytes). 1,500,000,000 shows as "1.5 GB" in English
            // and "1,5 GB" in Spanish. From 100 GB upward, no decimals are shown.
            if (b >= 1000000000L) { double gb = b / 1e9; return gb.ToString(b >= 100000000000L ? "0" : "0.0", ci) + " GB"; }
            // MB and KB are shown with no decimals. For example, 2,400,000 bytes becomes "2 MB".
            if (b >= 1000000L) { double mb = b / 1e6; return mb.ToString("0", ci) + " MB"; }
            if (b >= 1000L) return (b / 1e3).ToString("0", ci) + " KB";
            return b.ToString(ci) + " B";
        }
    }

    /// <summary>Una barra de progreso algo más vistosa que la barra por defecto de Windows.</summary>
    sealed class BarraOro : Control
    {
        int pct;
        public BarraOro() { DoubleBuffered = true; }
        /// <summary>
        /// The value is clamped to 0–100, so OnPaint never draws past the control's width.
        /// </summary>
        public int Pct { get { return pct; } set { pct = Math.Max(0, Math.Min(100, value)); Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(54, 46, 36));
            using (SolidBrush relleno = new SolidBrush(Color.FromArgb(232, 194, 122)))
                e.Graphics.FillRectangle(relleno, 0, 0, Width * pct / 100, Height);
        }
    }
}
