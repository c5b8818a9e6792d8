using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WelneLor {
    // Lo que el motor cuenta de su avance.
    public sealed class Avance {
        public string Fase;
        public long Hecho, Total;
        public double Velocidad;
        public string Archivo, Region;
        public long Internet, Disco;
    }

    // Huellas SHA-256 en hexadecimal en minúsculas.
    public static class Huella {
        public static SHA256 Nueva() { return SHA256.Create(); }

        public static string Hex(byte[] b) {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static string DeBytes(byte[] b, int desde, int largo) {
            using (var h = Nueva()) return Hex(h.ComputeHash(b, desde, largo));
        }

        /// <summary>
        /// Reads the file by blocks, reporting each block's size to avance; throws
        /// OperationCanceledException as soon as cancelar says so.
        /// </summary>
        public static string DeArchivo(string ruta, Action<long> avance, Func<bool> cancelar) {
            using (var h = Nueva())
            using (var s = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write, 1 << 20)) {
                var buf = new byte[1 << 20];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                    if (cancelar != null && cancelar()) throw new OperationCanceledException();
                    h.TransformBlock(buf, 0, n, null, 0);
                    if (avance != null) avance(n);
                }
                h.TransformFinalBlock(buf, 0, 0);
                return Hex(h.Hash);
            }
        }
    }

    public static class Rutas {
        /// <summary>
        /// The full path of a '/'-separated path below carpeta; a rooted path, '..' or anything
        /// that would land outside carpeta throws.
        /// </summary>
        public static string Resolver(string carpeta, string relativa) {
            if (string.IsNullOrEmpty(relativa) || Path.IsPathRooted(relativa)
                    || relativa.Split('/', '\\').Contains(".."))
                throw new IOException("Ruta no permitida: " + relativa);
            string raiz = Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string f = Path.GetFullPath(Path.Combine(raiz, relativa.Replace('/', Path.DirectorySeparatorChar)));
            if (!f.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Ruta fuera de la carpeta: " + relativa);
            return f;
        }

        // Lo del jugador (configuración, partidas, registros) va bajo la carpeta Saved del juego.
        public static bool EsDelJugador(string relativa) {
            var p = relativa.Split('/', '\\');
            return p.Take(p.Length - 1).Any(x => x.Equals("Saved", StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class PausaException : Exception {
        public PausaException() : base("En pausa.") { }
    }

    public sealed class FaltaSitioException : IOException {
        public readonly string Unidad;
        public readonly long Necesita, Libre;
        public FaltaSitioException(string unidad, long necesita, long libre)
            : base("Falta sitio en " + unidad + ": hacen falta " + Formato.Bytes(necesita, "es") + " y hay "
                + Formato.Bytes(libre, "es") + " libres.") {
            Unidad = unidad; Necesita = necesita; Libre = libre;
        }
    }
}
