/*
 * Brings a game folder in line with a manifest of files split into hashed chunks, taking every
 * chunk it can from disk and downloading only the rest. Ejecutar holds a lock file for the whole
 * run and hashes installed files, skipping those whose size and write time match the hash cache.
 * It then builds an index from chunk hash to candidate byte ranges, plans the downloads and checks
 * free space. Finally it downloads in parallel and assembles each changed file in a temporary file
 * before moving it into place. Ejecutar and ObtenerSuelto both rebuild the shared index field, and
 * both read the stop flag and progress counters held on the instance.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Globalization;

namespace WelneLor {
    // Actualiza y repara el juego en esta carpeta. Cada bloque que hace falta se busca, por su
    // huella, en los bloques sueltos del launcher, en los archivos del juego y en otras
    // instalaciones; solo lo que falta de verdad se baja del servidor, muchos bloques a la vez.
    public sealed class Motor {
        /// <summary>
        /// Absolute install root with no trailing separator; every other path in the class is built
        /// from it.
        /// </summary>
        public readonly string Instalacion;
        // El juego va en la carpeta 'juego' dentro de la instalación.
        public readonly string CarpetaJuego;
        /// <summary>
        /// Hidden state folder holding the lock file, hash cache, installed manifest, region list
        /// and the two work folders below.
        /// </summary>
        public readonly string Estado;
        /// <summary>
        /// Loose blocks, each file named by the lowercase hex hash of its content; Limpiar empties
        /// it at the end of a successful run.
        /// </summary>
        public readonly string Objetos;
        /// <summary>
        /// Assembly area where files are built as "&lt;sha256&gt;.tmp", with a ".hecho" progress
        /// marker beside each one.
        /// </summary>
        public readonly string Nuevos;

        /// <summary>
        /// Set from another thread to pause; it is checked between chunks, inside hashing callbacks
        /// and while waiting, and surfaces as PausaException.
        /// </summary>
        public volatile bool Parar;
        // Hasta cuándo (en ticks UTC) no se piden más trozos, común a todos los hilos,
        // desde que la web pide calma.
        private long frenoHasta;
        // Cuántas veces en total la web ha pedido calma (para el registro).
        private long calmasTotal;
        /// <summary>
        /// In background mode the open-game check is skipped, the previous manifest is not read (so
        /// nothing is deleted as abandoned) and existing cache entries are carried into the new
        /// cache.
        /// </summary>
        public bool SegundoPlano;
        /// <summary>
        /// When set and the manifest has regions, it narrows the manifest further with
        /// ParaSoloRegiones after the region choice.
        /// </summary>
        public ICollection<string> SoloRegiones;
        /// <summary>
        /// Passed to the manifest's RegionesElegidas; the resulting list is what gets saved to
        /// regiones.txt.
        /// </summary>
        public string RegionesElegidas;
        /// <summary>
        /// Byte counters reset at the start of Ejecutar: Bajado counts network bytes, Reutilizado
        /// counts bytes copied from files other than loose blocks, and Verificado counts bytes of
        /// files hashed in full.
        /// </summary>
        public long Bajado, Reutilizado, Verificado;
        /// <summary>
        /// Files replaced, and abandoned files actually deleted.
        /// </summary>
        public int Cambiados, Borrados;

        /// <summary>
        /// Never null, because the constructor substitutes a no-op. It is called only from the
        /// thread running Ejecutar, including Descargar's monitoring loop, never from download
        /// workers.
        /// </summary>
        private readonly Action<Avance> informe;
        /// <summary>
        /// First failure from any download worker; it is volatile so the other workers see it and
        /// stop taking chunks or retrying.
        /// </summary>
        private volatile Exception error;

        // Las fuentes de cada bloque, por su huella: en qué rango de qué archivo está el
        // bloque, y si esa huella se ha comprobado ya contra sus datos.
        private sealed class Fuente {
            /// <summary>
            /// File that holds the bytes; Desde and Tamano give the block's offset and length
            /// inside it.
            /// </summary>
            public string Ruta;
            public long Desde, Tamano;
            /// <summary>
            /// EsObjeto marks a loose block file named by its hash. Segura means the hash is
            /// trusted when ordering sources, either from the cache or from a successful read.
            /// </summary>
            public bool EsObjeto, Segura;
        }
        /// <summary>
        /// Chunk hash to candidate sources, kept in this order: loose blocks first, then trusted
        /// ranges, then unchecked ones.
        /// </summary>
        private Dictionary<string, List<Fuente>> indice;

        public Motor(string instalacion, Action<Avance> informe) {
            // GetFullPath resolves relative input against the current directory, and trimming the
            // separator makes the root compare the same with or without a trailing slash.
            Instalacion = Path.GetFullPath(instalacion).TrimEnd(Path.DirectorySeparatorChar);
            CarpetaJuego = Path.Combine(Instalacion, "juego");
            Estado = Path.Combine(Instalacion, ".lanzador");
            Objetos = Path.Combine(Estado, "obj");
            Nuevos = Path.Combine(Estado, "nuevo");
            // The no-op fallback lets Informar call the callback without checking for null.
            this.informe = informe ?? delegate { };
        }

        /// <summary>
        /// Where the manifest bytes are written after a successful update; it is also read for
        /// other installations.
        /// </summary>
        public static string RutaInstalado(string instalacion) {
            return Path.Combine(instalacion, ".lanzador", "instalado.json");
        }

        // Las regiones para las que se instaló, guardadas en regiones.txt separadas por comas;
        // sin el fichero, no hay lista.
        public List<string> RegionesInstaladas { get; private set; }
        public static string RutaRegiones(string instalacion) {
            return Path.Combine(instalacion, ".lanzador", "regiones.txt");
        }
        /// <summary>
        /// Returns null both when the file is missing and when reading fails. Entries are split on
        /// commas and newlines and trimmed, so "a, b\n" gives ["a","b"].
        /// </summary>
        public static List<string> LeerRegiones(string instalacion) {
            try {
                string f = RutaRegiones(instalacion);
                return File.Exists(f)
                    ? File.ReadAllText(f, Encoding.UTF8)
                        .Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim()).ToList()
                    : null;
            } catch {
                return null;
            }
        }
        /// <summary>
        /// Null when the file is absent or unreadable; only the unreadable case is logged.
        /// </summary>
        public static ManifiestoUE5 LeerInstalado(string instalacion) {
            try {
                string f = RutaInstalado(instalacion);
                return File.Exists(f) ? ManifiestoUE5.Leer(File.ReadAllBytes(f)) : null;
            } catch (Exception e) {
                Registro.Escribir("instalado.json ilegible en " + instalacion + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Every progress report also carries the current plan figures.
        /// </summary>
        private void Informar(string fase, long hecho, long total, double velocidad, string archivo,
            string region = null) {
            informe(new Avance {
                Fase = fase, Hecho = hecho, Total = total, Velocidad = velocidad, Archivo = archivo,
                Region = region, Internet = planInternet, Disco = planDisco
            });
        }

        /// <summary>
        /// The lock is the FileShare.None open: while the returned stream stays open, other
        /// processes fail to open the same file. It makes 11 attempts with 300 ms between them,
        /// about 3 seconds, before giving up; only IOException is retried.
        /// </summary>
        private FileStream Cerrojo() {
            Directory.CreateDirectory(Estado);
            var ruta = Path.Combine(Estado, "cerrojo");
            for (int i = 0; ; i++) {
                try {
                    return new FileStream(ruta, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                } catch (IOException) {
                    if (i >= 10) {
                        throw new IOException(
                            "Otro launcher está actualizando el juego. Espera a que termine.");
                    }
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>
        /// Called before work starts and again before each replacement, since the game may be
        /// launched while a file is being assembled.
        /// </summary>
        private void AsegurarJuegoCerrado() {
            if (!SegundoPlano && Juego.Abierto(Instalacion)) {
                throw new IOException("Cierra el juego antes de actualizar.");
            }
        }

        // Orden de montaje: primero el resto, luego los .pak y .sig, y los .utoc al final.
        private static int Prioridad(string ruta) {
            string ext = Path.GetExtension(ruta).ToLowerInvariant();
            // Any other extension gets 0, so with the stable OrderBy in Ejecutar those files keep
            // manifest order and are written first.
            if (ext == ".utoc") return 3;
            if (ext == ".pak" || ext == ".sig") return 2;
            return 0;
        }

        // El caché de huellas: ruta, tamaño, fecha y huella de cada archivo del juego ya
        // comprobado. Si el tamaño y la fecha siguen igual, el archivo no se vuelve a leer.
        private string RutaCache { get { return Path.Combine(Estado, "huellas.txt"); } }
        private Dictionary<string, string[]> LeerCache() {
            return LeerCacheArchivo(RutaCache);
        }
        // El caché de huellas de otra instalación.
        private static Dictionary<string, string[]> LeerCacheDe(string instalacion) {
            return LeerCacheArchivo(Path.Combine(instalacion, ".lanzador", "huellas.txt"));
        }
        /// <summary>
        /// Each line has four tab-separated fields: path, length, UTC write ticks and hash. Lines
        /// with another field count or a hash not 64 characters long are skipped, and later
        /// duplicates win. A file over 8 MiB is ignored and an empty cache is returned.
        /// </summary>
        private static Dictionary<string, string[]> LeerCacheArchivo(string ruta) {
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            try {
                if (!File.Exists(ruta) || new FileInfo(ruta).Length > 8 * 1024 * 1024) return d;
                foreach (var linea in File.ReadAllLines(ruta, Encoding.UTF8)) {
                    var c = linea.Split('\t');
                    if (c.Length == 4 && c[3].Length == 64) d[c[0]] = c;
                }
            } catch (Exception e) {
                Registro.Escribir("Caché de huellas ilegible: " + e.Message);
            }
            return d;
        }
        /// <summary>
        /// Writing to ".nuevo" and then swapping leaves the old cache intact if writing fails.
        /// Failures are only logged, because a missing cache only costs rehashing.
        /// </summary>
        private void GuardarCache(Dictionary<string, string[]> d) {
            try {
                var ruta = RutaCache + ".nuevo";
                File.WriteAllLines(ruta, d.Values.Select(p => string.Join("\t", p)).ToArray(),
                    new UTF8Encoding(false));
                if (File.Exists(RutaCache)) File.Delete(RutaCache);
                File.Move(ruta, RutaCache);
            } catch (Exception e) {
                Registro.Escribir("No se pudo guardar la caché de huellas: " + e.Message);
            }
        }
        // La marca de un archivo en el caché: ruta, tamaño, fecha y huella.
        private static string[] Marca(string relativa, string completa, string sha) {
            // Length and time are read from the file as it now stands, so the entry matches what
            // CoincideMarca will see on the next run.
            var fi = new FileInfo(completa);
            return new[] { relativa,
                fi.Length.ToString(CultureInfo.InvariantCulture),
                fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture),
                sha };
        }
        /// <summary>
        /// Compares the invariant-culture strings written by Marca; the hash itself is left for
        /// callers to compare. Using UTC ticks keeps entries valid across time zone changes.
        /// </summary>
        private static bool CoincideMarca(string[] c, FileInfo fi) {
            return c != null
                && c[1] == fi.Length.ToString(CultureInfo.InvariantCulture)
                && c[2] == fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        private void Anadir(string h, Fuente f) {
            List<Fuente> l;
            // One list per hash collects every place the same bytes were found.
            if (!indice.TryGetValue(h, out l)) indice[h] = l = new List<Fuente>();
            // A loose block's name is its own hash, so it is marked safe and placed first without
            // reading it. LeerRango still checks its data before it is used.
            if (f.EsObjeto) {
                f.Segura = true;
                l.Insert(0, f);
                return;
            }
            // Las comprobadas van detrás de los bloques sueltos y delante de las que aún no.
            if (f.Segura) {
                // Counts the loose-block prefix so the new trusted source lands right after it.
                int n = 0;
                while (n < l.Count && l[n].EsObjeto) n++;
                l.Insert(n, f);
            } else {
                l.Add(f);
            }
        }
        /// <summary>
        /// Only lowercase hex is accepted, so files in the block folder with uppercase or other
        /// names are ignored.
        /// </summary>
        private static bool EsHex64(string s) {
            if (s.Length != 64) return false;
            foreach (char c in s) {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            return true;
        }

        // Los bloques sueltos del launcher, que llevan su huella por nombre.
        private void IndexarObjetos() {
            if (!Directory.Exists(Objetos)) return;
            foreach (var f in Directory.GetFiles(Objetos)) {
                // The file name alone supplies the hash; the content is checked later by LeerRango
                // when the block is used.
                var h = Path.GetFileName(f);
                if (EsHex64(h)) {
                    Anadir(h, new Fuente { Ruta = f, Desde = 0, Tamano = new FileInfo(f).Length, EsObjeto = true });
                }
            }
        }

        // Los rangos de los archivos de un manifiesto que están en disco con su tamaño; el
        // caché de huellas dice si un archivo ya se puede dar por bueno, y lo que no se
        // comprueba después, rango a rango.
        private void IndexarManifiesto(ManifiestoUE5 m, string carpeta, Func<ArchivoUE5, bool> usar,
                Dictionary<string, string[]> conocidas) {
            // A missing manifest or folder contributes nothing, which covers a first install or
            // another installation without a manifest.
            if (m == null || !Directory.Exists(carpeta)) return;
            foreach (var a in m.archivos) {
                if (!usar(a)) continue;
                string f;
                // Entries Rutas.Resolver rejects are skipped instead of failing the whole index.
                try { f = Rutas.Resolver(carpeta, a.ruta); } catch { continue; }
                var fi = new FileInfo(f);
                // Only files of exactly the manifest size are used, because chunk offsets come
                // from the manifest and not from the file.
                if (!fi.Exists || fi.Length != a.tamano) continue;
                string[] c;
                // Trusted only when the cache entry matches this file's size and time and its hash
                // equals the manifest's whole-file hash; every chunk in such a file is then
                // trusted without being read.
                bool segura = conocidas != null && conocidas.TryGetValue(a.ruta, out c)
                    && CoincideMarca(c, fi) && c[3] == a.sha256;
                // Chunks lie back to back, so lengths 4, 4 and 2 give ranges starting at 0, 4 and
                // 8.
                long desde = 0;
                foreach (var t in a.trozos) {
                    Anadir(t.h, new Fuente { Ruta = f, Desde = desde, Tamano = t.t, Segura = segura });
                    desde += t.t;
                }
            }
        }

        // Lee el rango de una fuente y lo da solo si coincide con la huella del trozo.
        private static bool LeerRango(Fuente f, Trozo t, out byte[] datos) {
            // Opened with Read, Write and Delete sharing so that ranges can be read from files
            // others hold open. A short read, a hash mismatch or any exception returns false with
            // datos left null.
            datos = null;
            try {
                var buf = new byte[t.t];
                using (var s = new FileStream(f.Ruta, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete, 65536)) {
                    s.Position = f.Desde;
                    int leido = 0;
                    // Looping is needed because Read may return fewer bytes than requested; a zero
                    // return means the file ended early.
                    while (leido < buf.Length) {
                        int n = s.Read(buf, leido, buf.Length - leido);
                        if (n <= 0) break;
                        leido += n;
                    }
                    if (leido != buf.Length) return false;
                }
                if (Huella.DeBytes(buf, 0, buf.Length) != t.h) return false;
                datos = buf;
                return true;
            } catch {
                return false;
            }
        }

        // Si hay alguna fuente buena del trozo; las que no valen se quitan, y la primera
        // que se comprueba pasa a segura.
        private bool HayTrozo(Trozo t) {
            List<Fuente> l;
            // Sources of the wrong length are dropped. A trusted source answers without I/O, while
            // an unchecked one is read once and, if good, moved to just after the loose blocks.
            // When it returns true, the accepted source is first in the list, which Ejecutar
            // relies on when it inspects fs[0].
            if (!indice.TryGetValue(t.h, out l)) return false;
            for (int i = 0; i < l.Count; i++) {
                var f = l[i];
                if (f.Tamano != t.t) {
                    l.RemoveAt(i--);
                    continue;
                }
                if (f.Segura) return true;
                byte[] datos;
                if (LeerRango(f, t, out datos)) {
                    f.Segura = true;
                    l.RemoveAt(i);
                    int n = 0;
                    while (n < l.Count && l[n].EsObjeto) n++;
                    l.Insert(n, f);
                    return true;
                }
                l.RemoveAt(i--);
            }
            return false;
        }

        /// <summary>
        /// Unlike HayTrozo, this reads and checks every source, trusted ones and loose blocks
        /// included, and removes each one that fails. Null means no source remains, which makes
        /// Montar defer the file to a later round; deObjeto says whether the bytes came from a
        /// loose block.
        /// </summary>
        private byte[] LeerTrozo(Trozo t, out bool deObjeto) {
            deObjeto = false;
            List<Fuente> l;
            if (!indice.TryGetValue(t.h, out l)) return null;
            for (int i = 0; i < l.Count; i++) {
                var f = l[i];
                byte[] datos;
                if (f.Tamano == t.t && LeerRango(f, t, out datos)) {
                    deObjeto = f.EsObjeto;
                    return datos;
                }
                l.RemoveAt(i--);
            }
            return null;
        }

        private string RutaObjeto(string h) {
            return Path.Combine(Objetos, h);
        }

        // Deja la instalación igual que el manifiesto.
        public void Ejecutar(ManifiestoUE5 m, byte[] bytesManifiesto, bool reparar) {
            // Per-run reset; planInternet at -1 marks the plan as unknown in progress reports
            // until it is made.
            planInternet = -1;
            planDisco = 0;
            Bajado = Reutilizado = Verificado = 0;
            Cambiados = Borrados = 0;
            // The lock is held for the whole run, covering downloads, replacements and deletions.
            using (Cerrojo()) {
                AsegurarJuegoCerrado();
                Directory.CreateDirectory(CarpetaJuego);
                Directory.CreateDirectory(Objetos);
                Directory.CreateDirectory(Nuevos);

                // Qué se instala depende de las regiones elegidas.
                var regs = m.RegionesElegidas(RegionesElegidas);
                // The same region list is saved to regiones.txt once the run succeeds.
                m = m.ParaRegiones(regs);
                if (SoloRegiones != null && m.TieneRegiones) m = m.ParaSoloRegiones(SoloRegiones);
                RegionesInstaladas = regs;
                // Repair ignores the cache, so every present file of the right size is hashed in
                // full.
                var conocidas = reparar ? new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) : LeerCache();
                // In background non-repair mode, entries for files not seen in this run are kept;
                // otherwise the new cache holds only files checked in this run.
                var nuevaCache = SegundoPlano && !reparar
                    ? new Dictionary<string, string[]>(conocidas, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

                var cambiados = new List<ArchivoUE5>();
                var mirar = new List<KeyValuePair<ArchivoUE5, string>>();
                foreach (var a in m.archivos) {
                    var f = Rutas.Resolver(CarpetaJuego, a.ruta);
                    var fi = new FileInfo(f);
                    // A missing file or wrong size marks the file as changed without hashing it. A
                    // cache match decides by the cached hash, and anything else is queued for
                    // hashing.
                    if (!fi.Exists || fi.Length != a.tamano) {
                        cambiados.Add(a);
                        continue;
                    }
                    string[] c;
                    if (conocidas.TryGetValue(a.ruta, out c) && CoincideMarca(c, fi)) {
                        nuevaCache[a.ruta] = c;
                        if (c[3] != a.sha256) cambiados.Add(a);
                    } else {
                        mirar.Add(new KeyValuePair<ArchivoUE5, string>(a, f));
                    }
                }
                long totalMirar = mirar.Sum(p => p.Key.tamano);
                long mirado = 0;
                var ultimo = Stopwatch.StartNew();
                foreach (var p in mirar) {
                    string sha;
                    try {
                        // Progress is reported at most every 150 ms. The cancel callback turns
                        // Parar into OperationCanceledException, which is rethrown as
                        // PausaException.
                        sha = Huella.DeArchivo(p.Value, n => {
                            mirado += n;
                            if (ultimo.ElapsedMilliseconds > 150) {
                                ultimo.Restart();
                                Informar("verificando", mirado, totalMirar, 0, p.Key.ruta);
                            }
                        }, () => Parar);
                    } catch (OperationCanceledException) {
                        throw new PausaException();
                    }
                    Verificado += p.Key.tamano;
                    // The cache records the file as it is now, whatever its hash.
                    nuevaCache[p.Key.ruta] = Marca(p.Key.ruta, p.Value, sha);
                    if (sha != p.Key.sha256) cambiados.Add(p.Key);
                }
                Informar("verificando", totalMirar, totalMirar, 0, null);

                // Lo que la instalación anterior traía y esta ya no se borra al final, salvo
                // lo que es del jugador.
                var anterior = SegundoPlano ? null : LeerInstalado(Instalacion);
                if (anterior != null) anterior = anterior.ParaRegiones(LeerRegiones(Instalacion));
                var nuevas = new HashSet<string>(m.archivos.Select(a => a.ruta), StringComparer.OrdinalIgnoreCase);
                var abandonados = anterior == null
                    ? new List<string>()
                    : anterior.archivos.Select(a => a.ruta)
                        .Where(r => !nuevas.Contains(r) && !Rutas.EsDelJugador(r)).ToList();

                // The index and plan are built only when something has to change.
                if (cambiados.Count > 0) {
                    // Merges the old cache with this run's hashes, with fresh entries winning, so
                    // files just hashed count as trusted.
                    var todos = new Dictionary<string, string[]>(conocidas, StringComparer.OrdinalIgnoreCase);
                    foreach (var p in nuevaCache) todos[p.Key] = p.Value;
                    indice = new Dictionary<string, List<Fuente>>();
                    IndexarObjetos();
                    // Primero los archivos buenos del juego, luego los de la instalación
                    // anterior y al final los que han cambiado, sin caché.
                    var rutasMalas = new HashSet<string>(cambiados.Select(a => a.ruta), StringComparer.OrdinalIgnoreCase);
                    // Within the unchecked group, insertion order is preference, so good game
                    // files come before the previous layout and the changed files. Changed files
                    // are indexed without cache trust because their whole-file hash is wrong,
                    // though single chunks may still match.
                    IndexarManifiesto(m, CarpetaJuego, a => !rutasMalas.Contains(a.ruta), todos);
                    IndexarManifiesto(anterior, CarpetaJuego, a => true, todos);
                    IndexarManifiesto(m, CarpetaJuego, a => rutasMalas.Contains(a.ruta), null);
                    // Y lo de otras instalaciones, cada una con su propio caché.
                    foreach (var dir in OtrasInstalaciones)
                        IndexarManifiesto(LeerInstalado(dir), Path.Combine(dir, "juego"), a => true, LeerCacheDe(dir));

                    // faltan holds unique missing chunks, and usos counts planned reads from loose
                    // blocks so Montar can delete a block after its last use. contados stops an
                    // existing block being counted twice, and mayorArchivo tracks the largest
                    // disk-sourced share of one file.
                    var faltan = new Dictionary<string, Trozo>();
                    var usos = new Dictionary<string, int>();
                    var contados = new HashSet<string>();
                    long mayorArchivo = 0, desdeDisco = 0, sueltosYaBajados = 0, recorrido = 0;
                    long totalCambiados = cambiados.Sum(a => a.tamano);
                    var mira = Stopwatch.StartNew();
                    foreach (var a in cambiados) {
                        long delArchivo = 0;
                        foreach (var t in a.trozos) {
                            if (Parar) throw new PausaException();
                            recorrido += t.t;
                            if (mira.ElapsedMilliseconds > 150) {
                                mira.Restart();
                                Informar("verificando", recorrido, totalCambiados, 0, a.ruta);
                            }
                            bool hay = HayTrozo(t);
                            List<Fuente> fs;
                            indice.TryGetValue(t.h, out fs);
                            // Keyed by hash, so a chunk repeated across files is downloaded once.
                            if (!hay) faltan[t.h] = t;
                            // Los usos de cada bloque suelto, para borrarlo cuando ya no haga falta.
                            if (!hay || fs[0].EsObjeto) {
                                int u;
                                usos.TryGetValue(t.h, out u);
                                usos[t.h] = u + 1;
                            } else {
                                desdeDisco += t.t;
                                delArchivo += t.t;
                            }
                            // Existing loose blocks add their Servido once to the first round's
                            // progress, so the bar counts them as already done.
                            if (hay && fs[0].EsObjeto && contados.Add(t.h)) sueltosYaBajados += t.Servido;
                        }
                        if (delArchivo > mayorArchivo) mayorArchivo = delArchivo;
                    }
                    // Space needed is the length of every missing chunk, plus the largest
                    // disk-sourced share of one file, plus 256 MiB. For example, 2 GiB missing and
                    // a 1 GiB largest share asks for 3.25 GiB.
                    long pedir = faltan.Values.Sum(t => t.t) + mayorArchivo + 256L * 1024 * 1024;
                    long libre = new DriveInfo(Path.GetPathRoot(Instalacion)).AvailableFreeSpace;
                    if (libre < pedir) throw new FaltaSitioException(Path.GetPathRoot(Instalacion), pedir, libre);
                    // planInternet is in Servido units, while planDisco is in chunk bytes.
                    planInternet = faltan.Values.Sum(t => t.Servido);
                    planDisco = desdeDisco;
                    Registro.Escribir("Plan " + m.version + ": " + cambiados.Count + " archivos a cambiar, "
                        + faltan.Count + " trozos a bajar (" + Formato.Bytes(faltan.Values.Sum(t => t.Servido), "es")
                        + "), " + Formato.Bytes(desdeDisco, "es") + " desde el disco.");

                    // A stable sort, so files keep manifest order within each priority.
                    cambiados = cambiados.OrderBy(a => Prioridad(a.ruta)).ToList();
                    var aBajar = faltan.Values.ToList();
                    int rondas = 0;
                    // Each round downloads, registers the new blocks and assembles. Files with a
                    // chunk that no longer reads go to pendientes and that chunk to reservas for
                    // the next round. At most four rounds run before the error.
                    while (cambiados.Count > 0) {
                        if (rondas > 3) throw new IOException("No se pudo montar " + cambiados[0].ruta + ".");
                        // Bytes already present count toward progress only in the first round.
                        Descargar(aBajar, rondas == 0 ? sueltosYaBajados : 0);
                        foreach (var t in aBajar) {
                            // Blocks that now exist are registered at the front of their source
                            // lists.
                            if (File.Exists(RutaObjeto(t.h))) {
                                Anadir(t.h, new Fuente {
                                    Ruta = RutaObjeto(t.h), Desde = 0, Tamano = t.t, EsObjeto = true
                                });
                            }
                        }

                        var reservas = new Dictionary<string, Trozo>();
                        var pendientes = new List<ArchivoUE5>();
                        long totalMontar = cambiados.Sum(a => a.tamano);
                        long hechoMontar = 0;
                        foreach (var a in cambiados) {
                            AsegurarJuegoCerrado();
                            // The temporary name comes from the whole-file hash, so an interrupted
                            // assembly of the same content resumes on a later run.
                            var tmp = Path.Combine(Nuevos, a.sha256 + ".tmp");
                            if (!Montar(a, tmp, usos, reservas, ref hechoMontar, totalMontar)) {
                                pendientes.Add(a);
                                continue;
                            }
                            var final = Rutas.Resolver(CarpetaJuego, a.ruta);
                            Directory.CreateDirectory(Path.GetDirectoryName(final));
                            AsegurarJuegoCerrado();
                            // The marker is removed only after the move succeeds. The cache gets
                            // the manifest hash because Montar has already verified the content.
                            Reemplazar(tmp, final);
                            File.Delete(tmp + ".hecho");
                            nuevaCache[a.ruta] = Marca(a.ruta, final, a.sha256);
                            Cambiados++;
                        }
                        // Each chunk to be fetched again gets one more recorded use, so its new
                        // block is deleted by Montar after the pending file reads it.
                        foreach (var t in reservas.Values) {
                            int x; usos.TryGetValue(t.h, out x); usos[t.h] = x + 1;
                        }
                        aBajar = reservas.Values.ToList();
                        cambiados = pendientes;
                        rondas++;
                    }
                }

                // Se borra lo que ya no forma parte del juego.
                foreach (var rel in abandonados) {
                    try {
                        var f = Rutas.Resolver(CarpetaJuego, rel);
                        if (File.Exists(f)) {
                            File.Delete(f);
                            Borrados++;
                        }
                    } catch (Exception e) {
                        Registro.Escribir("No se pudo borrar " + rel + ": " + e.Message);
                    }
                }

                var rutaInst = RutaInstalado(Instalacion);
                // Written only after every file has been placed, since any exception above skips
                // it; the next run reads this file as the previous installation.
                File.WriteAllBytes(rutaInst + ".nuevo", bytesManifiesto);
                if (File.Exists(rutaInst)) File.Delete(rutaInst);
                File.Move(rutaInst + ".nuevo", rutaInst);
                // Para qué regiones se instaló.
                try {
                    var rg = RutaRegiones(Instalacion);
                    // The file is written when regions were chosen or the manifest supports them,
                    // even if the list is empty, and removed otherwise.
                    if (regs.Count > 0 || m.TieneRegiones)
                        File.WriteAllText(rg, string.Join(",", regs), new UTF8Encoding(false));
                    else if (File.Exists(rg)) File.Delete(rg);
                } catch (Exception e) {
                    Registro.Escribir("No se pudieron guardar las regiones instaladas: " + e.Message);
                }
                // Cache saving and cleanup happen only at the end of a successful run, so a paused
                // run keeps its blocks and partial files for resuming.
                GuardarCache(nuevaCache);
                Limpiar();
                Informar("aldia", 1, 1, 0, null);
                Registro.Escribir("Versión " + m.version + " lista: " + Cambiados + " archivos cambiados, "
                    + Borrados + " borrados, " + Formato.Bytes(Bajado, "es") + " bajados, " + Formato.Bytes(Reutilizado, "es")
                    + " aprovechados del disco, " + Formato.Bytes(Verificado, "es") + " comprobados.");
            }
        }

        // Borra los bloques sueltos y los archivos a medio montar.
        private void Limpiar() {
            // Failures are swallowed file by file, so cleanup never fails the run.
            foreach (var d in new[] { Objetos, Nuevos }) {
                try {
                    if (!Directory.Exists(d)) continue;
                    foreach (var f in Directory.GetFiles(d)) {
                        try { File.Delete(f); } catch { }
                    }
                } catch { }
            }
        }

        // Monta un archivo suelto (el launcher nuevo) a partir de sus trozos, aprovechando los
        // bloques sueltos que ya haya.
        public void ObtenerSuelto(ArchivoUE5 a, string destino) {
            Directory.CreateDirectory(Objetos);
            // Only loose blocks are indexed here. Missing chunks are deduplicated by hash, each
            // block is rechecked when read, and on a whole-file mismatch the output is deleted
            // before the exception.
            indice = new Dictionary<string, List<Fuente>>();
            IndexarObjetos();
            var faltan = a.trozos.Where(t => !indice.ContainsKey(t.h))
                .GroupBy(t => t.h).Select(g => g.First()).ToList();
            // Descargar throws on any failure, so assembly starts only once every block is
            // present.
            Descargar(faltan, 0);
            using (var f = new FileStream(destino, FileMode.Create, FileAccess.Write)) {
                foreach (var t in a.trozos) {
                    var datos = File.ReadAllBytes(RutaObjeto(t.h));
                    if (datos.Length != t.t || Huella.DeBytes(datos, 0, datos.Length) != t.h)
                        throw new IOException("Trozo dañado del launcher nuevo.");
                    f.Write(datos, 0, datos.Length);
                }
            }
            if (Huella.DeArchivo(destino, null, null) != a.sha256) {
                File.Delete(destino);
                throw new IOException("El launcher nuevo no coincide con su huella.");
            }
        }

        // Otras instalaciones de las que aprovechar bloques.
        public readonly List<string> OtrasInstalaciones = new List<string>();

        // Baja un trozo a la carpeta de bloques sueltos, lo descomprime si hace falta y lo
        // comprueba por su huella. Cuando la web pide calma, todos los hilos esperan.
        private void BajarObjeto(Trozo t, Action<long> avance) {
            var final = RutaObjeto(t.h);
            // An existing block is not downloaded again; its content is checked when it is used.
            if (File.Exists(final)) return;
            // The download lands in ".parte", whose length Descargar counts as progress when it
            // starts.
            var parte = final + ".parte";
            var url = Red.Url("obj/" + t.h);
            int calmas = 0;
            for (int intento = 0; ; intento++) {
                try {
                    // Waits out the deadline shared by all workers, checking Parar every 100 ms.
                    while (DateTime.UtcNow.Ticks < Interlocked.Read(ref frenoHasta)) {
                        if (Parar) throw new PausaException();
                        Thread.Sleep(100);
                    }
                    // The cancel callback also fires when another worker has failed.
                    Red.Descargar(url, parte, t.Servido, avance, () => Parar || error != null);
                    var tmp = final + ".tmp";
                    // When t.z is positive the download is inflated with Deflate, and output past
                    // the expected length is rejected at once instead of being written out.
                    if (t.z > 0) {
                        using (var entrada = File.OpenRead(parte))
                        using (var descomprimir = new DeflateStream(entrada, CompressionMode.Decompress))
                        using (var salida = new FileStream(tmp, FileMode.Create, FileAccess.Write)) {
                            var buf = new byte[65536];
                            long escrito = 0;
                            int n;
                            while ((n = descomprimir.Read(buf, 0, buf.Length)) > 0) {
                                escrito += n;
                                if (escrito > t.t)
                                    throw new InvalidDataException("El trozo descomprimido es mayor de lo esperado.");
                                salida.Write(buf, 0, n);
                            }
                        }
                    } else {
                        if (File.Exists(tmp)) File.Delete(tmp);
                        File.Move(parte, tmp);
                    }
                    // On a length or hash mismatch both files are deleted, so the retry starts
                    // from scratch.
                    if (new FileInfo(tmp).Length != t.t || Huella.DeArchivo(tmp, null, null) != t.h) {
                        File.Delete(tmp);
                        if (File.Exists(parte)) File.Delete(parte);
                        throw new InvalidDataException("Un trozo bajado no coincide con su huella.");
                    }
                    // If another worker has produced the same block meanwhile, its copy is kept.
                    if (File.Exists(final)) File.Delete(tmp);
                    else File.Move(tmp, final);
                    if (File.Exists(parte)) File.Delete(parte);
                    return;
                } catch (PausaException) {
                    throw;
                } catch (Exception e) {
                    var http = e as Red.ErrorHttp;
                    // A rejected key on a non-public channel becomes FalloLanzador, which
                    // Descargar rethrows unchanged.
                    if (http != null && http.ClaveRechazada && !Canales.Actual.Publico)
                        throw new FalloLanzador("clave_mala", null, e);
                    // A calm request does not use up an attempt and is honored up to 600 times per
                    // chunk. The wait is the server's value or 2000 ms, capped at 30000.
                    if (http != null && http.Calma && calmas < 600 && error == null) {
                        calmas++;
                        intento--;
                        int espera = Math.Min(30000, http.EsperaMs > 0 ? http.EsperaMs : 2000);
                        long hasta = DateTime.UtcNow.AddMilliseconds(espera).Ticks;
                        long antes;
                        do {
                            // The compare-and-swap only moves the shared deadline later: if it is
                            // already 5 s away, a 2 s request leaves it alone.
                            antes = Interlocked.Read(ref frenoHasta);
                        } while (hasta > antes && Interlocked.CompareExchange(ref frenoHasta, hasta, antes) != antes);
                        // Logs the 1st, 51st, 101st and later calm requests.
                        if (Interlocked.Increment(ref calmasTotal) % 50 == 1) {
                            Registro.Escribir("La web pide calma (" + http.Codigo + "): se espera " + espera
                                + " ms (vez " + calmasTotal + ").");
                        }
                        continue;
                    }
                    // A chunk the server reports as gone is not retried.
                    bool falta = http != null && (http.Codigo == 404 || http.Codigo == 410);
                    Registro.Escribir("Trozo " + t.h.Substring(0, 12) + " intento " + (intento + 1) + ": " + e.Message);
                    if (falta) {
                        throw new IOException("Falta un archivo en la web de descargas (" + t.h.Substring(0, 12)
                            + "…). Avisa al equipo.", e);
                    }
                    // At most five attempts. Failures after attempts one to four wait 1, 2, 4 and
                    // 8 seconds in 100 ms steps, stopping early on pause or on another worker's
                    // error.
                    if (intento >= 4 || error != null) throw;
                    for (int i = 0; i < 10 * (1 << intento); i++) {
                        if (Parar) throw new PausaException();
                        if (error != null) throw;
                        Thread.Sleep(100);
                    }
                }
            }
        }

        // Lo que se va a bajar y a leer del disco, según el plan de trozos. planInternet es -1
        // mientras aún no se sabe.
        private long planInternet = -1, planDisco;
        /// <summary>
        /// Worker count; values below 1 are treated as 1.
        /// </summary>
        public int Hilos = 8;
        // Baja los trozos de la lista con varios hilos a la vez e informa del avance y de la
        // velocidad de los últimos segundos.
        private void Descargar(List<Trozo> lista, long yaBajado) {
            // The total is in Servido units plus yaBajado. Partial ".parte" files count as done,
            // each capped at its chunk's Servido.
            if (lista.Count == 0) return;
            Directory.CreateDirectory(Objetos);
            long total = lista.Sum(t => t.Servido) + yaBajado;
            // Lo ya bajado a medias cuenta desde el principio.
            long hecho = yaBajado;
            foreach (var t in lista) {
                var fp = RutaObjeto(t.h) + ".parte";
                if (File.Exists(fp)) hecho += Math.Min(new FileInfo(fp).Length, t.Servido);
            }
            long hechoAlEmpezar = hecho;
            // Sorted by hash; workers take from the queue under its lock.
            var cola = new Queue<Trozo>(lista.OrderBy(t => t.h));
            // Cleared per call so a failure from an earlier call does not stop this one.
            error = null;
            bool pausa = false;
            // Called by Red.Descargar from several workers at once, hence the atomic add.
            Action<long> avance = n => Interlocked.Add(ref hecho, n);
            ThreadStart trabajo = () => {
                while (true) {
                    Trozo t;
                    lock (cola) {
                        // A worker stops taking chunks when the queue is empty, another worker
                        // failed or a pause was asked for.
                        if (cola.Count == 0 || error != null || Parar) break;
                        t = cola.Dequeue();
                    }
                    try {
                        BajarObjeto(t, avance);
                    } catch (PausaException) {
                        pausa = true;
                        break;
                    } catch (Exception e) {
                        // Only the first error is kept.
                        lock (cola) { if (error == null) error = e; }
                        break;
                    }
                }
            };
            var hilos = new List<Thread>();
            for (int i = 0; i < Math.Max(1, Hilos); i++) {
                var h = new Thread(trabajo) { IsBackground = true };
                h.Start();
                hilos.Add(h);
            }
            var muestras = new Queue<KeyValuePair<double, long>>();
            var mira = Stopwatch.StartNew();
            // Every 200 ms the speed is worked out over about the last four seconds of samples,
            // keeping at least two. For example, 40 MB more than the oldest sample taken 4 s ago
            // gives 10 MB/s; under 0.3 s of history it reports 0.
            while (hilos.Any(h => h.IsAlive)) {
                Thread.Sleep(200);
                long hechoAhora = Interlocked.Read(ref hecho);
                double segundos = mira.Elapsed.TotalSeconds;
                muestras.Enqueue(new KeyValuePair<double, long>(segundos, hechoAhora));
                while (muestras.Count > 2 && segundos - muestras.Peek().Key > 4) muestras.Dequeue();
                var p = muestras.Peek();
                double v = segundos - p.Key > 0.3 ? (hechoAhora - p.Value) / (segundos - p.Key) : 0;
                Informar("descargando", hechoAhora, total, Math.Max(0, v), null);
            }
            // Adds only the bytes moved during this call, not the partial files counted at the
            // start.
            Bajado += Interlocked.Read(ref hecho) - hechoAlEmpezar;
            if (error != null) {
                // FalloLanzador passes through unchanged; other errors are wrapped in IOException
                // with the same message.
                if (error is FalloLanzador) throw error;
                throw new IOException(error.Message, error);
            }
            // A pause is raised only after errors have been handled.
            if (pausa || Parar) throw new PausaException();
            Informar("descargando", total, total, 0, null);
        }

        // Pone el archivo montado en su sitio, reemplazando el anterior
        // (MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH).
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string desde, string hasta, int flags);
        /// <summary>
        /// Clears the read-only flag on an existing target first, so a read-only game file can be
        /// replaced.
        /// </summary>
        private static void Reemplazar(string desde, string hasta) {
            if (File.Exists(hasta)) {
                var a = File.GetAttributes(hasta);
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(hasta, a & ~FileAttributes.ReadOnly);
            }
            if (!MoveFileEx(desde, hasta, 1 | 8)) {
                int e = Marshal.GetLastWin32Error();
                // These two codes get the "in use" message; any other code is reported by number.
                if (e == 32 || e == 5) {
                    throw new IOException("No se puede cambiar " + Path.GetFileName(hasta) +
                        ": está en uso. Cierra el juego y vuelve a intentarlo.");
                }
                throw new IOException("No se pudo colocar " + Path.GetFileName(hasta) + " (error " + e + ").");
            }
        }

        // Monta un archivo trozo a trozo en tmp y apunta en .hecho hasta dónde va, para seguir
        // tras un corte. Los bloques sueltos que ya no se usan se borran por el camino. Si
        // falta un trozo, queda en faltan y devuelve false.
        private bool Montar(ArchivoUE5 a, string tmp, Dictionary<string, int> usos,
                Dictionary<string, Trozo> faltan, ref long hechoTotal, long total) {
            // Resumes only when the temp file and marker both exist and the marker "k n" fits: k
            // within the chunk count, n the sum of the first k chunk lengths, and the file at
            // least n long. With chunks of 4, 4 and 2, "2 8" resumes at the third chunk; anything
            // else restarts at zero.
            int inicio = 0;
            long largo = 0;
            string marca = tmp + ".hecho";
            if (File.Exists(tmp) && File.Exists(marca)) {
                var c = File.ReadAllText(marca).Trim().Split(' ');
                int k;
                long n;
                if (c.Length == 2 && int.TryParse(c[0], out k) && long.TryParse(c[1], out n)
                        && k >= 0 && k <= a.trozos.Count
                        && n == a.trozos.Take(k).Sum(x => x.t)
                        && new FileInfo(tmp).Length >= n) {
                    inicio = k;
                    largo = n;
                }
            }
            // Resumed bytes count as done in the progress total.
            hechoTotal += largo;
            // The hash is streamed only from a fresh start; a resumed file is hashed from disk at
            // the end.
            var h = inicio == 0 ? Huella.Nueva() : null;
            try {
                using (var f = new FileStream(tmp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None,
                        1024 * 1024)) {
                    // Truncates anything written after the last recorded point.
                    f.SetLength(largo);
                    f.Position = largo;
                    long sinGuardar = 0;
                    var borrar = new List<string>();
                    // Flushes to disk before writing the marker, so the marker never claims more
                    // than is stored. Blocks whose last use has passed are deleted only after the
                    // marker covers them.
                    Action guarda = () => {
                        f.Flush(true);
                        File.WriteAllText(marca, inicio + " " + largo);
                        foreach (var s in borrar) {
                            try { File.Delete(RutaObjeto(s)); } catch { }
                        }
                        borrar.Clear();
                        sinGuardar = 0;
                    };
                    while (inicio < a.trozos.Count) {
                        var t = a.trozos[inicio];
                        bool deObjeto;
                        var datos = LeerTrozo(t, out deObjeto);
                        // The file stays partial in Nuevos and the chunk is recorded for download
                        // in the next round.
                        if (datos == null) {
                            faltan[t.h] = t;
                            guarda();
                            return false;
                        }
                        f.Write(datos, 0, datos.Length);
                        if (h != null) h.TransformBlock(datos, 0, datos.Length, null, 0);
                        largo += t.t;
                        sinGuardar += t.t;
                        hechoTotal += t.t;
                        if (!deObjeto) Reutilizado += t.t;
                        if (deObjeto) {
                            int u;
                            // Counts down the block's uses and deletes it when the count reaches
                            // zero. A chunk without an entry gets 0 recorded and is not deleted
                            // here.
                            if (usos.TryGetValue(t.h, out u) && --u <= 0) {
                                usos.Remove(t.h);
                                borrar.Add(t.h);
                            } else {
                                usos[t.h] = u;
                            }
                        }
                        // A checkpoint every 64 MiB, or when more than 16 blocks wait for
                        // deletion. The index is bumped temporarily so the marker includes the
                        // chunk just written.
                        if (sinGuardar >= 64L * 1024 * 1024 || borrar.Count > 16) {
                            inicio++;
                            guarda();
                            inicio--;
                        }
                        Informar("instalando", hechoTotal, total, 0, a.ruta, a.region);
                        // On pause the progress is saved, including the current chunk, before
                        // PausaException.
                        if (Parar) {
                            inicio++;
                            guarda();
                            throw new PausaException();
                        }
                        inicio++;
                    }
                    guarda();
                }
                string comprobado;
                if (h != null) {
                    h.TransformFinalBlock(new byte[0], 0, 0);
                    comprobado = Huella.Hex(h.Hash);
                } else {
                    try { comprobado = Huella.DeArchivo(tmp, null, () => Parar); }
                    catch (OperationCanceledException) { throw new PausaException(); }
                }
                // A mismatch deletes the temp file and marker so the next attempt starts over.
                if (comprobado != a.sha256) {
                    File.Delete(tmp);
                    File.Delete(marca);
                    throw new IOException("El archivo montado no coincide con su huella: " + a.ruta);
                }
            } finally {
                // The incremental hash is disposed on every path, including exceptions.
                if (h != null) h.Dispose();
            }
            return true;
        }
    }
}
