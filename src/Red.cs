using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WelneLor {
    // La web de descargas del canal: peticiones, descargas que siguen donde quedaron y sondeo
    // del servidor del juego.
    public static class Red {
        // Cabecera Authorization de cada petición; null = ninguna.
        public static volatile string Autorizacion;
        // Bytes por segundo entre todos los hilos; 0 = sin límite.
        public static long LimiteBps;
        private static readonly object freno = new object();
        private static long libreDesde;

        // Los hilos del motor bajan a la vez: sin esto, .NET abre solo dos conexiones por web.
        static Red() {
            ServicePointManager.DefaultConnectionLimit = 16;
        }

        public sealed class ErrorHttp : IOException {
            public readonly int Codigo;
            // Lo que pide Retry-After; 0 sin él.
            public readonly int EsperaMs;
            public ErrorHttp(int codigo, int esperaMs) : base("La web de descargas respondió " + codigo) {
                Codigo = codigo;
                EsperaMs = esperaMs;
            }
            public bool ClaveRechazada { get { return Codigo == 401 || Codigo == 403; } }
            public bool Calma { get { return Codigo == 429 || Codigo == 503; } }
        }

        public static string Url(string relativa) {
            return Canales.Actual.Origen + relativa;
        }

        // Un código de error es ErrorHttp; sin respuesta, "Sin conexión".
        private static HttpWebResponse Pedir(string url, int timeoutMs, string cabecera, long desde) {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = r.ReadWriteTimeout = timeoutMs;
            r.UserAgent = "WelneLor";
            string c = cabecera ?? Autorizacion;
            if (c != null) r.Headers[HttpRequestHeader.Authorization] = c;
            if (desde > 0) r.AddRange(desde);
            try {
                return (HttpWebResponse)r.GetResponse();
            } catch (WebException e) {
                var h = e.Response as HttpWebResponse;
                if (h == null) throw new IOException("Sin conexión con la web de descargas: " + e.Message, e);
                int seg;
                int espera = int.TryParse(h.Headers["Retry-After"], out seg) ? seg * 1000 : 0;
                int codigo = (int)h.StatusCode;
                h.Close();
                throw new ErrorHttp(codigo, espera);
            }
        }

        /// <summary>
        /// The body as bytes; an error once it passes max.
        /// </summary>
        public static byte[] Leer(string url, int max, int timeoutMs, string cabecera = null) {
            using (var resp = Pedir(url, timeoutMs, cabecera, 0))
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream()) {
                var buf = new byte[65536];
                int n;
                try {
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                        if (ms.Length + n > max) throw new InvalidDataException("La respuesta de " + url + " pasa de " + max + " bytes.");
                        ms.Write(buf, 0, n);
                    }
                } catch (WebException e) {
                    throw new IOException("Sin conexión con la web de descargas: " + e.Message, e);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes the body to parte, going on from the bytes already there with a Range request
        /// (206 appends, 200 starts over); each block's bytes go to avance.
        /// </summary>
        public static void Descargar(string url, string parte, long esperado, Action<long> avance, Func<bool> cancelar) {
            long tengo = File.Exists(parte) ? new FileInfo(parte).Length : 0;
            if (tengo > esperado) {
                File.Delete(parte);
                tengo = 0;
            }
            if (tengo == esperado) return;
            if (cancelar()) throw new PausaException();
            try {
                using (var resp = Pedir(url, 30000, null, tengo)) {
                    if (tengo > 0 && resp.StatusCode != HttpStatusCode.PartialContent) {
                        avance(-tengo);
                        tengo = 0;
                    }
                    using (var s = resp.GetResponseStream())
                    using (var f = new FileStream(parte, tengo > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write)) {
                        var buf = new byte[65536];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                            if (cancelar()) throw new PausaException();
                            tengo += n;
                            if (tengo > esperado) throw new InvalidDataException("La descarga de " + url + " es mayor de lo esperado.");
                            f.Write(buf, 0, n);
                            avance(n);
                            Frenar(n);
                        }
                    }
                }
            } catch (InvalidDataException) {
                File.Delete(parte);
                throw;
            } catch (Exception e) when (e is WebException
                    || (e.GetType() == typeof(IOException) && !e.Message.StartsWith("Sin conexión"))) {
                throw new IOException("Descarga cortada: " + e.Message, e);
            }
            if (tengo < esperado) throw new IOException("Descarga cortada: llegaron " + tengo + " de " + esperado + " bytes.");
        }

        // Cada hilo reserva su turno, así que entre todos no pasan de LimiteBps.
        private static void Frenar(long n) {
            long bps = Interlocked.Read(ref LimiteBps);
            if (bps <= 0) return;
            long ahora = DateTime.UtcNow.Ticks, hasta;
            lock (freno) {
                if (libreDesde < ahora) libreDesde = ahora;
                libreDesde += n * TimeSpan.TicksPerSecond / bps;
                hasta = libreDesde;
            }
            if (hasta > ahora) Thread.Sleep(TimeSpan.FromTicks(hasta - ahora));
        }

        // Milisegundos en abrir una conexión TCP; -1 si no se puede.
        public static int Sondear(string host, int puerto, int timeoutMs) {
            try {
                using (var c = new TcpClient()) {
                    var reloj = Stopwatch.StartNew();
                    var t = c.ConnectAsync(host, puerto);
                    if (!t.Wait(timeoutMs) || !c.Connected) return -1;
                    return (int)reloj.ElapsedMilliseconds;
                }
            } catch {
                return -1;
            }
        }
    }
}
