/*
 * Runs a game launcher from first start to play. It finds or picks the install folder and, on
 * private channels, checks a tester key. It then downloads a manifest, checks its signature and
 * channel, and runs a Motor pass, first for required and already-present regions and then, in the
 * background, for the other chosen regions while the game may already be running. Every
 * screen-visible value lives in one Situacion guarded by cerrojo; worker threads change it through
 * Cambiar, and a 120 ms timer pushes a copy to the IVista on its interface thread. The ocupado
 * flag keeps work serialized, and Conectar must be called before Arrancar.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WelneLor
{
    /// <summary>
    /// Its methods run on the interface thread, thread-pool callbacks, System.Threading timers and
    /// the worker thread started by Iniciar. The volatile flags are what those threads read without
    /// taking cerrojo.
    /// </summary>
    public sealed class Lanzador
    {
        /// <summary>
        /// The launcher copies itself under this name into the install folder. The same name is the
        /// base of the ".nuevo" and ".viejo-" files used by ActualizarseASiMismo and
        /// LimpiarApartados.
        /// </summary>
        public const string NombreExe = "WelneLor.exe";
        /// <summary>
        /// Twelve network retries with waits of 5, 10, 15 … s capped at 60 s, so the last attempt
        /// waits 60 s before the error is shown.
        /// </summary>
        private const int MaxCortes = 12;

        public readonly Ajustes Ajustes;
        /// <summary>
        /// Three-part assembly version, compared as a System.Version with the manifest's
        /// lanzador.version in Vigilar and ActualizarseASiMismo.
        /// </summary>
        public readonly string VersionLanzador;
        /// <summary>
        /// Path of the running executable. Instalar and CambiarCarpeta copy it, and BorrarAnterior
        /// never deletes it.
        /// </summary>
        public readonly string Exe;

        /// <summary>
        /// Startup switches. ActualizarseASiMismo passes them to the restarted process as --auto,
        /// --jugar, --sin-accesos, --sin-prerrequisitos, --no-cerrar and --canal.
        /// </summary>
        public bool Auto;
        public bool JugarAlTerminar;
        public bool SinAccesos;
        public bool NoCerrarAlJugar;
        public bool SinPrerrequisitos;
        /// <summary>
        /// Key given at start. Arrancar consumes it once and sets it back to null before testing
        /// it.
        /// </summary>
        public string ClaveInicial;
        public string CanalArg;

        /// <summary>
        /// Set by Continuar once startup has passed the key step. ProbarClave uses it to decide
        /// whether a failed or accepted key should start the normal flow.
        /// </summary>
        private bool continuado;

        /// <summary>
        /// The only copy of the shared state. Everything reads it through Copia under cerrojo, and
        /// every change goes through Cambiar.
        /// </summary>
        private readonly Situacion s = new Situacion();
        private readonly object cerrojo = new object();
        private IVista vista;
        /// <summary>
        /// A second Arrancar only repaints and replays the cached server status, so timers are
        /// never created twice.
        /// </summary>
        private bool arrancado;
        /// <summary>
        /// True from Iniciar until Trabajar's finally block. Instalar, Actualizar, CambiarCarpeta,
        /// CambiarRegiones and BorrarAnterior do nothing while it is set.
        /// </summary>
        private volatile bool ocupado;
        /// <summary>
        /// Motor currently working, kept so Pausar can set its Parar flag. It is null when no
        /// worker runs.
        /// </summary>
        private Motor motor;
        /// <summary>
        /// Last manifest read from disk or web. Jugar, the region list, NombreServidor and
        /// ConsultarServidor all depend on it being non-null.
        /// </summary>
        private ManifiestoUE5 manifiesto;
        /// <summary>
        /// Dirty flag set by Cambiar and cleared by Pintar.
        /// </summary>
        private volatile bool sucio;
        private System.Threading.Timer pintor, sondeo, vigia;
        /// <summary>
        /// Last server status, kept so a repeated Arrancar can show it again without waiting for
        /// the next 30 s poll.
        /// </summary>
        private int ultimoMs = -1, ultimosJugadores = -1;
        private string ultimoServidor;
        public Process UltimoJuego;
        public string UltimosArgumentos;

        internal Bandeja Bandeja;
        /// <summary>
        /// True only while Pasada downloads pending regions after the first batch. It lets Jugar
        /// run and Vigilar look for new versions while ocupado is set.
        /// </summary>
        private volatile bool segundoPlano;
        /// <summary>
        /// versionPendiente is a newer version seen during background work and applied later.
        /// versionAvisada keeps the tray balloon to one per version. regionBajando marks the region
        /// flagged as Descargando.
        /// </summary>
        private string versionPendiente, versionAvisada, regionBajando;
        private System.Threading.Timer limitador;
        /// <summary>
        /// True from a successful Jugar until the game closes or the window is shown again. It
        /// controls tray balloons and whether FinDeTrabajo closes the launcher.
        /// </summary>
        private volatile bool escondido;
        /// <summary>
        /// Signature bytes of the last verified manifest. They are written to disk after a
        /// successful web pass and compared later by FirmaIgualALaInstalada.
        /// </summary>
        private byte[] ultimaFirma;

        /// <summary>
        /// Pause request, read by EsperarReintento and copied into the Parar flag of each Motor
        /// that CrearMotor builds.
        /// </summary>
        private volatile bool pausaPedida;
        /// <summary>
        /// Asks Trabajar's finally block to post a fresh Actualizar once the current work has
        /// ended.
        /// </summary>
        private volatile bool reactualizar;
        /// <summary>Asks for Jugar right after the current work ends (--jugar on an up-to-date install).</summary>
        private volatile bool jugarDespues;

        public Lanzador(Ajustes ajustes)
        {
            Ajustes = ajustes;
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionLanzador = v.ToString(3);
            Exe = Application.ExecutablePath;
        }

        public void Conectar(IVista v) { vista = v; }
        public bool Ocupado { get { return ocupado; } }

        public Situacion Ahora
        {
            // Returns a copy so callers can read several fields consistently without holding the
            // lock.
            get { lock (cerrojo) return s.Copia(); }
        }

        public ManifiestoUE5 Manifiesto { get { return manifiesto; } }
        public string Carpeta { get { return Ajustes.Carpeta; } }

        private bool Instalado
        {
            // The install counts only when a folder is set and the installed manifest file at
            // Motor.RutaInstalado exists; an empty folder does not count.
            get { return !string.IsNullOrEmpty(Carpeta) && File.Exists(Motor.RutaInstalado(Carpeta)); }
        }

        private void Cambiar(Action<Situacion> a)
        {
            // The change is applied under the lock, and only then is the state marked dirty, so
            // the next paint tick (up to about 120 ms later) sees the whole change.
            lock (cerrojo) a(s);
            sucio = true;
        }

        private void Pintar()
        {
            if (!sucio || vista == null) return;
            // The flag is cleared before the copy is taken. A change that lands after the copy
            // sets it again and is painted on the next tick, instead of being lost.
            sucio = false;
            Situacion f;
            lock (cerrojo) f = s.Copia();

            // The view is captured once, so the posted delegate paints the same view it checked
            // even if vista is replaced in between.
            IVista v = vista;
            v.EnInterfaz(delegate
            {
                v.Situacion(f);
                Bandeja b = Bandeja;
                if (b != null) b.Actualizar(f);
            });
        }

        public void Mostrado() { escondido = false; }
        public bool EnJuego { get { return escondido; } }

        public void Arrancar()
        {
            // Settings and resolutions are sent on every call, including repeated ones, before
            // anything else runs.
            vista.Ajustes(Ajustes, VersionLanzador, Resolucion.Lista());
            // A repeated call repaints the current state and replays the cached server result,
            // then stops; timers and startup checks run only once.
            if (arrancado)
            {
                sucio = true; Pintar();
                if (ultimoServidor != null) vista.Servidor(ultimoServidor, NombreServidor(), ultimoMs, ultimosJugadores);
                return;
            }
            arrancado = true;
            // The paint timer starts 100 ms after the first call and then fires every 120 ms.
            pintor = new System.Threading.Timer(delegate { Pintar(); }, null, 100, 120);

            // With no saved folder, the code adopts an existing install next to the running exe or
            // at the default location. The first candidate with an installed manifest is saved; a
            // failed save is ignored.
            if (string.IsNullOrEmpty(Carpeta))
            {
                string exe = null;
                try { exe = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location); }
                catch { }
                foreach (string propuesta in new string[] { exe, Datos.InstalacionPorDefecto })
                {
                    if (string.IsNullOrEmpty(propuesta)) continue;
                    if (!File.Exists(Motor.RutaInstalado(propuesta))) continue;
                    Ajustes.Carpeta = propuesta.TrimEnd('\\');
                    try { Ajustes.Guardar(); } catch { }
                    Registro.Escribir("Instalación encontrada sin ajustes: " + Ajustes.Carpeta);
                    break;
                }
            }

            // The state gets the default location as a proposal when nothing is chosen, but
            // Ajustes.Carpeta stays empty.
            Cambiar(delegate(Situacion x)
            {
                x.Carpeta = string.IsNullOrEmpty(Carpeta) ? Datos.InstalacionPorDefecto : Carpeta;
            });
            // An existing install is read before any network call, so regions and the play button
            // can work offline. The Windows entry is refreshed with the installed total.
            if (Instalado)
            {
                manifiesto = Motor.LeerInstalado(Carpeta);
                PonerRegiones(manifiesto);
                string mismo = Path.Combine(Carpeta, NombreExe);
                if (!SinAccesos && File.Exists(mismo))
                    EntradaWindows.Escribir(mismo, Carpeta, VersionLanzador,
                        manifiesto != null ? manifiesto.Total : 0);
            }
            // The server poll first runs at 300 ms and then every 30 s. The version watch first
            // runs after 10 minutes and then every 10 minutes.
            sondeo = new System.Threading.Timer(delegate { ConsultarServidor(); },
                                                null, 300, 30000);
            vigia = new System.Threading.Timer(delegate { Vigilar(); }, null, 600000, 600000);

            Registro.Escribir("Canal «" + Canales.Actual.Id + "» (" + Canales.Fuente + "): " + Canales.Actual.Origen
                + (Canales.Actual.Publico ? " · descargas públicas, sin clave" : " · descargas privadas, con clave de probador")
                + (Canales.Actual.ServidorHost != null
                    ? " · servidor forzado " + Canales.Actual.ServidorHost + ":" + Canales.Actual.ServidorPuerto : "")
                + (string.IsNullOrEmpty(Canales.Avisos) ? "" : " · IGNORADO: " + Canales.Avisos));

            // Public channel: no authorization header is sent, the view is told a key is present,
            // and work continues at once.
            if (Canales.Actual.Publico)
            {
                Red.Autorizacion = null;
                vista.Clave(true, null, null);
                Continuar();
                return;
            }

            // Private channel, in order: a key given at start is tested first. With no saved key,
            // the view waits in "clave" mode and only news loads. Otherwise the saved key becomes
            // the request header.
            string guardada = Probador.Cargar();
            if (ClaveInicial != null)
            {
                string nueva = ClaveInicial; ClaveInicial = null;
                vista.Clave(guardada != null, null, null);
                Cambiar(delegate(Situacion x) { x.Modo = "clave"; x.Error = null; });
                ProbarClave(nueva);
                return;
            }
            if (guardada == null)
            {
                vista.Clave(false, null, null);
                Cambiar(delegate(Situacion x) { x.Modo = "clave"; x.Error = null; });
                // News loads even without a key. CargarNoticias only calls the web when a header
                // is set or the channel is public, and otherwise reads the bundled file.
                ThreadPool.QueueUserWorkItem(delegate { CargarNoticias(); });
                return;
            }
            Red.Autorizacion = Probador.Cabecera(guardada);
            vista.Clave(true, null, null);
            Continuar();
        }

        private void Continuar()
        {
            // This is set before anything else, so a later ProbarClave knows startup already went
            // past the key step.
            continuado = true;
            ThreadPool.QueueUserWorkItem(delegate { CargarNoticias(); });
            // Installed: a normal update check. Not installed: "instalar" mode, plus a background
            // manifest read to show sizes and versions.
            if (Instalado) { Actualizar(false); return; }
            Cambiar(delegate(Situacion x) { x.Modo = "instalar"; x.Fase = "comprobando"; x.Error = null; });
            ThreadPool.QueueUserWorkItem(delegate { PrepararInstalacion(); });
            // In Auto mode, Instalar is posted for the proposed folder. It does not wait for
            // PrepararInstalacion, because Trabajar downloads its own manifest.
            if (Auto)
            {
                IVista v = vista;
                v.EnInterfaz(delegate { Instalar(Ahora.Carpeta); });
            }
        }

        public void ProbarClave(string clave)
        {
            // A key that fails the local format check never reaches the network, and the view gets
            // "clave_mala".
            if (!Probador.Valida(clave))
            {
                string vieja = Probador.Cargar();
                vista.Clave(vieja != null, "clave_mala", null);
                // Una clave del arranque que no vale deja seguir con la guardada.
                if (!continuado && vieja != null) { Red.Autorizacion = Probador.Cabecera(vieja); Continuar(); }
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error = null, detalle = null;
                try
                {
                    // The candidate key is tested by reading manifest.json with its header. A 404
                    // means the key was accepted but no manifest is published, and it is still
                    // saved.
                    try { Red.Leer(Red.Url("manifest.json"), 33554432, 20000, Probador.Cabecera(clave)); }
                    catch (Red.ErrorHttp e)
                    {
                        // Any HTTP error other than 404 is rethrown to the outer handler, which
                        // classifies it.
                        if (e.Codigo != 404) throw;
                        Registro.Escribir("Clave aceptada por la web, pero no hay manifiesto publicado (404).");
                    }
                    Probador.Guardar(clave);
                    Red.Autorizacion = Probador.Cabecera(clave);
                    Registro.Escribir("Clave de probador comprobada y guardada (cifrada).");
                }
                catch (Red.ErrorHttp e)
                {
                    // A rejected key becomes "clave_mala" with no detail. Any other HTTP failure
                    // becomes "web_caida" with the server message.
                    error = e.ClaveRechazada ? "clave_mala" : "web_caida";
                    detalle = e.ClaveRechazada ? null : e.Message;
                }
                catch (Exception e) { error = "web_caida"; detalle = e.Message; }
                if (error != null)
                    Registro.Escribir("Clave de probador no aceptada: " + error + (detalle != null ? " (" + detalle + ")" : ""));
                IVista v = vista;
                // The view is told a key exists if the new one was accepted or an older one is
                // still saved.
                bool hay = error == null || Probador.Cargar() != null;
                v.EnInterfaz(delegate
                {
                    v.Clave(hay, error, detalle);
                    if (error != null)
                    {
                        // Una clave del arranque que no vale deja seguir con la guardada.
                        if (!continuado && hay) { Red.Autorizacion = Probador.Cabecera(Probador.Cargar()); Continuar(); }
                        return;
                    }
                    v.Aviso("clave_ok", null);
                    Situacion s = Ahora;
                    // The first accepted key starts the normal flow. After startup, work restarts
                    // only if the state shows a bad key or an error; otherwise a working or
                    // up-to-date launcher is left alone.
                    if (!continuado) { Continuar(); return; }
                    if (s.Error == "clave_mala" || s.Modo == "error")
                    {
                        if (Instalado) Actualizar(false); else Continuar();
                    }
                });
            });
        }

        private void PrepararInstalacion()
        {
            // Fills the install screen: Necesita is the size of all chosen regions, Primera the
            // size of the first batch, and Version the manifest version.
            try
            {
                byte[] bytes;
                ManifiestoUE5 m = BajarManifiesto(out bytes);
                manifiesto = m;
                long necesita = TotalElegido(m);
                long primera = TotalPrimera(m);
                Cambiar(delegate(Situacion x)
                {
                    x.Necesita = necesita;
                    x.Primera = primera;
                    x.Version = m.version;
                });
                PonerRegiones(m);
            }
            catch (Exception ex)
            {
                // A failure is stored as error key and detail, but the mode stays "instalar", so
                // the user can still pick a folder and start.
                Registro.Escribir("Manifiesto para instalar: " + ex.Message);
                FalloLanzador f = Traducir(ex);
                Cambiar(delegate(Situacion x) { x.Error = f.Clave; x.ErrorDetalle = f.Detalle; });
            }
            // These run whether or not the manifest arrived, since the server probe needs the
            // manifest set just above.
            ActualizarLibre();
            ConsultarServidor();
        }

        private long TotalElegido(ManifiestoUE5 m)
        {
            // Size of the regions Ajustes.Regiones selects, resolved by RegionesElegidas,
            // including its handling of an unsaved choice.
            return m.ParaRegiones(m.RegionesElegidas(Ajustes.Regiones)).Total;
        }

        private static long TotalPrimera(ManifiestoUE5 m)
        {
            // Without regions the first batch is the whole manifest. With regions it is only the
            // required ones, which is what Pasada gets first on a fresh folder.
            if (!m.TieneRegiones) return m.Total;
            return m.ParaRegiones(m.regiones.Where(r => r.obligatoria).Select(r => r.id).ToList()).Total;
        }

        private void PonerRegiones(ManifiestoUE5 m)
        {
            // A null manifest or one without regions gives an empty list, which clears any region
            // list shown before.
            List<InfoRegion> infs = new List<InfoRegion>();
            if (m != null && m.TieneRegiones)
            {
                List<string> elegidas = m.RegionesElegidas(Ajustes.Regiones);
                // Downloaded regions are read from disk, so Instalada reflects the folder even
                // while the manifest comes from the web.
                List<string> bajadas = string.IsNullOrEmpty(Carpeta) ? null : Motor.LeerRegiones(Carpeta);
                foreach (RegionUE5 r in m.regiones)
                    infs.Add(new InfoRegion
                    {
                        Id = r.id, Nombre = r.nombre, En = string.IsNullOrEmpty(r.en) ? r.nombre : r.en,
                        Tamano = m.TamanoRegion(r.id), Obligatoria = r.obligatoria,
                        Activa = elegidas.Contains(r.id),
                        Instalada = bajadas != null && bajadas.Contains(r.id),
                        Descargando = regionBajando == r.id
                    });
            }
            Cambiar(delegate(Situacion x) { x.Regiones = infs; });
        }

        public void CambiarRegiones(string lista)
        {
            ManifiestoUE5 m = manifiesto;
            // Ignored when there is no manifest or it has no regions. Refused while busy, because
            // a running pass uses the saved selection.
            if (m == null || !m.TieneRegiones) return;
            if (ocupado) { vista.Aviso("ocupado", null); return; }
            // Takes comma-separated ids; empty items and a null list are tolerated, and matching
            // is case-sensitive.
            HashSet<string> elegidas = new HashSet<string>(
                (lista ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);
            List<string> ids = new List<string>();
            // Only manifest regions are walked, so unknown ids are dropped, required ones are
            // always kept, and the order follows the manifest. Example: regions A (required), B, C
            // with lista "C,,X" give "A" and "C".
            foreach (RegionUE5 r in m.regiones)
                if (r.obligatoria || elegidas.Contains(r.id)) ids.Add(r.id);
            string nuevo = ManifiestoUE5.UnirRegiones(ids);
            // The new value is compared with the saved one, or with the manifest default when
            // nothing is saved. If unchanged, only the list is redrawn and nothing is saved or
            // downloaded.
            if (nuevo == (Ajustes.Regiones ?? ManifiestoUE5.UnirRegiones(m.RegionesElegidas(null))))
            { PonerRegiones(m); return; }
            Ajustes.Regiones = nuevo;
            Ajustes.Guardar();
            Registro.Escribir("Regiones elegidas: " + (nuevo.Length == 0 ? "(ninguna)" : nuevo));
            long necesita = TotalElegido(m);
            Cambiar(delegate(Situacion x) { x.Necesita = necesita; });
            PonerRegiones(m);
            // With an install, Actualizar starts, and any newly chosen region is downloaded in the
            // background. Without one, only free space is refreshed, since Necesita already
            // changed.
            if (Instalado) Actualizar(false); else ActualizarLibre();
        }

        private void ActualizarLibre()
        {
            // -1 stands for unknown free space, and is used whenever the root cannot be resolved
            // or read.
            long libre = -1;
            try
            {
                // Uses the folder from the state, which may be a proposal not yet saved, so the
                // install screen shows space on the drive the user is looking at.
                string raiz = Path.GetPathRoot(Path.GetFullPath(s.Carpeta));
                libre = new DriveInfo(raiz).AvailableFreeSpace;
            }
            catch { }
            Cambiar(delegate(Situacion x) { x.Libre = libre; });
        }

        public static string ClavePublica()
        {
            // One embedded key per channel id. With no such resource the result is null, and
            // BajarManifiesto skips the signature check.
            using (Stream s = typeof(Lanzador).Assembly.GetManifestResourceStream("clave-publica-" + Canales.Actual.Id + ".xml"))
            {
                if (s == null) return null;
                using (StreamReader r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        private string RutaFirmaInstalada { get { return Path.Combine(Carpeta, ".lanzador", "instalado.firma"); } }

        /// <summary>
        /// The signature is only written when the .lanzador folder already exists. A write failure
        /// is logged and not thrown, so a good pass never fails here.
        /// </summary>
        private void GuardarFirmaInstalada()
        {
            try
            {
                byte[] firma = ultimaFirma;
                if (firma != null && Directory.Exists(Path.Combine(Carpeta, ".lanzador")))
                    File.WriteAllBytes(RutaFirmaInstalada, firma);
            }
            catch (Exception e) { Registro.Escribir("No se pudo guardar la firma instalada: " + e.Message); }
        }

        /// <summary>
        /// True only when a stored signature exists and equals, byte for byte, the one on the web.
        /// Any read or network error gives false, so callers fall back to the full manifest check.
        /// </summary>
        private bool FirmaIgualALaInstalada()
        {
            try
            {
                if (!File.Exists(RutaFirmaInstalada)) return false;
                byte[] enWeb = Red.Leer(Red.Url("manifest.json.firma"), 8192, 15000);
                byte[] aqui = File.ReadAllBytes(RutaFirmaInstalada);
                return enWeb.Length == aqui.Length && enWeb.SequenceEqual(aqui);
            }
            catch { return false; }
        }

        private ManifiestoUE5 BajarManifiesto(out byte[] bytes)
        {
            // Download failures are wrapped as FalloLanzador, so Trabajar and Pasada can tell
            // network trouble from a bad key.
            try { bytes = Red.Leer(Red.Url("manifest.json"), 33554432, 20000); }
            catch (Red.ErrorHttp e)
            {
                // A rejection on a public channel is not treated as a bad key, since no key is
                // used there; it is reported as "web_caida".
                bool mala = e.ClaveRechazada && !Canales.Actual.Publico;
                throw new FalloLanzador(mala ? "clave_mala" : "web_caida", mala ? null : e.Message, e);
            }
            catch (Exception e) { throw new FalloLanzador("web_caida", e.Message, e); }
            string clavePublica = ClavePublica();
            if (!string.IsNullOrEmpty(clavePublica))
            {
                byte[] firma;
                try { firma = Red.Leer(Red.Url("manifest.json.firma"), 8192, 15000); }
                catch (Exception e) { throw new FalloLanzador("firma_mala", e.Message, e); }
                // After a mismatch, the manifest and signature are both read again after 2 s and
                // checked once more. A second mismatch is "firma_mala". Errors from these reads
                // are not wrapped, so Traducir maps them.
                if (!ManifiestoUE5.FirmaValida(bytes, firma, clavePublica))
                {
                    Thread.Sleep(2000);
                    bytes = Red.Leer(Red.Url("manifest.json"), 33554432, 20000);
                    firma = Red.Leer(Red.Url("manifest.json.firma"), 8192, 15000);
                    if (!ManifiestoUE5.FirmaValida(bytes, firma, clavePublica))
                        throw new FalloLanzador("firma_mala", null, null);
                }
                // Kept only after a valid check. GuardarFirmaInstalada writes it once the pass
                // succeeds.
                ultimaFirma = firma;
            }
            ManifiestoUE5 m;
            try { m = ManifiestoUE5.Leer(bytes); }
            catch (Exception e) { throw new FalloLanzador("lista_mala", e.Message, e); }
            // Channel checks: a Beta channel needs a manifest marked "beta", and any other channel
            // rejects one. On Beta without a forced host, the manifest's server must pass
            // Canales.ServidorDeLaBeta.
            if (Canales.Actual.EsBeta && m.canal != "beta")
                throw new FalloLanzador("lista_mala", "la lista es del canal «" + m.canal + "», no de la Beta", null);
            if (!Canales.Actual.EsBeta && m.canal == "beta")
                throw new FalloLanzador("lista_mala", "la lista es de la Beta y este es el canal de laboratorio", null);
            if (Canales.Actual.EsBeta && Canales.Actual.ServidorHost == null &&
                !Canales.ServidorDeLaBeta(m.servidor.host))
                throw new FalloLanzador("lista_mala", "servidor no permitido en la Beta: " + m.servidor.host, null);
            return m;
        }

        private static FalloLanzador Traducir(Exception ex)
        {
            // The checks run in order, and the first match wins. Existing FalloLanzador values
            // pass through, prerequisite errors keep their key, and the rest are sorted by type or
            // message text.
            FalloLanzador propio = ex as FalloLanzador;
            if (propio != null) return propio;
            string m = ex.Message ?? "";
            FalloPrerrequisito ep = ex as FalloPrerrequisito;
            if (ep != null)
                return new FalloLanzador(ep.Clave, ep.Message == ep.Clave ? null : ep.Message, ex);
            if (m.StartsWith("Cierra el juego")) return new FalloLanzador("juego_abierto", null, ex);
            FaltaSitioException falta = ex as FaltaSitioException;
            if (falta != null)
                return new FalloLanzador("sin_sitio",
                    falta.Necesita + "|" + falta.Libre + "|" + falta.Unidad, ex);
            if (m.StartsWith("Falta sitio")) return new FalloLanzador("sin_sitio", m, ex);
            if (m.StartsWith("Otro launcher")) return new FalloLanzador("otro_lanzador", null, ex);
            if (m.StartsWith("Falta un archivo en la web")) return new FalloLanzador("falta_objeto", null, ex);
            // Example: a WebException with message "timeout" maps to "red_cortada" with detail
            // "timeout", which Trabajar retries.
            if (m.StartsWith("Sin conexión") || m.Contains("respondió") || m.StartsWith("Descarga cortada")
                || ex is WebException)
                return new FalloLanzador("red_cortada", m, ex);
            return new FalloLanzador("otro", m, ex);
        }

        public void Instalar(string carpeta)
        {
            // Checks run before anything is written: busy or invalid folder only show a notice.
            if (ocupado) { vista.Aviso("ocupado", null); return; }
            if (!Ajustes.CarpetaValida(carpeta)) { vista.Aviso("carpeta_mala", carpeta); return; }
            // The path is normalized to a full path without a trailing backslash, so later
            // case-insensitive comparisons of folders work.
            carpeta = Path.GetFullPath(carpeta).TrimEnd('\\');
            try
            {
                Directory.CreateDirectory(carpeta);
                string destino = Path.Combine(carpeta, NombreExe);
                // No copy is made when the launcher already runs from the target, since a file
                // cannot be copied over itself.
                if (!string.Equals(Path.GetFullPath(Exe), destino, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(Exe, destino, true);
                    MarcaInternet.Quitar(destino);
                }
                if (!SinAccesos)
                {
                    Accesos.Crear(destino);
                    // The Windows entry is written with size 0 here; Arrancar rewrites it later
                    // with the installed manifest total.
                    EntradaWindows.Escribir(destino, carpeta, VersionLanzador, 0);
                }
            }
            catch (Exception e)
            {
                Registro.Escribir("No se pudo preparar la carpeta " + carpeta + ": " + e);
                vista.Aviso("carpeta_mala", e.Message);
                return;
            }
            Ajustes.Carpeta = carpeta;
            Ajustes.Guardar();
            Registro.Escribir("Instalación en " + carpeta);
            Cambiar(delegate(Situacion x) { x.Carpeta = carpeta; });
            Actualizar(false);
        }

        public void Actualizar(bool reparar) { Actualizar(reparar, null); }

        private void Actualizar(bool reparar, string anterior)
        {
            if (ocupado) { vista.Aviso("ocupado", null); return; }
            // With no folder saved there is nothing to update, so the screen goes back to install
            // mode.
            if (string.IsNullOrEmpty(Carpeta))
            {
                Cambiar(delegate(Situacion x) { x.Modo = "instalar"; });
                return;
            }
            // With the game open, only a background download of missing chosen regions may start,
            // and only for a normal update of an existing install; otherwise the user is told to
            // close the game.
            if (Juego.Abierto(Carpeta))
            {
                // Si ya hay una instalación y falta bajar alguna región, ésa se
                // baja en segundo plano aunque el juego esté abierto: el juego
                // lleva abiertos los archivos que usa, pero no los de las
                // regiones que aún no tiene.
                if (!reparar && Instalado && PendientesInstalada().Count > 0)
                {
                    Iniciar(false, anterior, true);
                    return;
                }
                vista.Aviso("juego_abierto", null);
                return;
            }
            Iniciar(reparar, anterior, false);
        }

        /// <summary>Regiones elegidas que aún no están bajadas en la instalación del disco.</summary>
        private List<string> PendientesInstalada()
        {
            // Works only from the installed manifest and the on-disk region list, with no network.
            // No install or no regions gives an empty list.
            ManifiestoUE5 instalado = Motor.LeerInstalado(Carpeta);
            if (instalado == null || !instalado.TieneRegiones) return new List<string>();
            List<string> hechas = Motor.LeerRegiones(Carpeta) ?? new List<string>();
            List<string> quieren = instalado.RegionesElegidas(Ajustes.Regiones);
            return quieren.Where(id => !hechas.Contains(id)).ToList();
        }

        private void Iniciar(bool reparar, string anterior, bool soloSegundo)
        {
            // ocupado is set here, before the thread starts, so a second call arriving meanwhile
            // is refused.
            ocupado = true;
            // A new run clears any earlier pause, so Seguir can resume after Pausar.
            pausaPedida = false;
            if (soloSegundo)
            {
                // El juego está abierto: se mantiene «se puede jugar» y sólo se
                // baja en segundo plano.
                Cambiar(delegate(Situacion x)
                {
                    x.Modo = "segundo"; x.Segundo = true; x.PuedeJugar = true;
                    x.Fase = "comprobando"; x.Hecho = 0; x.Total = 0; x.Velocidad = 0;
                    x.Error = null; x.ErrorDetalle = null; x.Reintento = 0;
                });
            }
            else
            {
                Cambiar(delegate(Situacion x)
                {
                    x.Modo = "trabajando"; x.Fase = "comprobando"; x.Hecho = 0; x.Total = 0;
                    x.Velocidad = 0; x.Error = null; x.ErrorDetalle = null; x.PuedeJugar = false;
                    x.Segundo = false; x.Reintento = 0;
                });
            }
            // The background thread does not keep the process alive when the window closes.
            new Thread(delegate() { Trabajar(reparar, anterior, soloSegundo); }) { IsBackground = true }.Start();
        }

        private Motor CrearMotor(string carpeta, string anterior, bool segundo)
        {
            // The progress callback copies each Avance into the state, clears the retry countdown
            // and recomputes Parte only in the "instalando" phase.
            Motor m = new Motor(carpeta,
                delegate(Avance a)
                {
                    // Background motors skip the "aldia" phase, so the "segundo" display is not
                    // replaced before Pasada sets the final state.
                    if (segundo && a.Fase == "aldia") return;
                    Cambiar(delegate(Situacion x)
                    {
                        x.Fase = a.Fase; x.Hecho = a.Hecho; x.Total = a.Total;
                        x.Velocidad = a.Velocidad; x.Archivo = a.Archivo; x.Reintento = 0;
                        x.Internet = a.Internet; x.Disco = a.Disco;
                        x.Parte = null; x.ParteEn = null;
                        if (a.Fase == "instalando")
                        {
                            x.Parte = NombresJuego.Parte(manifiesto, a.Archivo, a.Region, false);
                            x.ParteEn = NombresJuego.Parte(manifiesto, a.Archivo, a.Region, true);
                        }
                    });
                });
            int hilos;
            // L2UE5_HILOS sets the thread count when it parses to 1..16; other values are ignored.
            string forzados = Environment.GetEnvironmentVariable("L2UE5_HILOS");
            if (!string.IsNullOrEmpty(forzados) && int.TryParse(forzados, out hilos) && hilos >= 1 && hilos <= 16)
                m.Hilos = hilos;
            if (anterior != null) m.OtrasInstalaciones.Add(anterior);
            // Background motors are capped at 3 threads after any override, so L2UE5_HILOS=8 still
            // gives 3 in the background.
            if (segundo)
            {
                m.SegundoPlano = true;
                m.Hilos = Math.Min(m.Hilos, 3);
            }
            // The pause flag is copied, so a pause requested between two motors also stops the
            // next one.
            m.Parar = pausaPedida;
            return m;
        }

        private void Trabajar(bool reparar, string anterior, bool soloSegundo)
        {
            // The folder is read once, so a pass keeps the same folder even if settings change
            // meanwhile.
            string carpeta = Carpeta;
            ManifiestoUE5 instalado = Motor.LeerInstalado(carpeta);
            // The version installed before this run. Pasada compares it with the new one to decide
            // whether to show "actualizado".
            string previa = instalado != null ? instalado.version : null;
            Cambiar(delegate(Situacion x) { x.Previa = previa; });
            int cortes = 0;
            try
            {
                for (;;)
                {
                    Motor m = CrearMotor(carpeta, anterior, false);
                    motor = m;
                    try
                    {
                        // soloSegundo from the caller wins. On a retry after a network cut, the
                        // pass also switches to background-only if the game was opened during the
                        // wait.
                        bool soloFondo = soloSegundo || (cortes > 0 && Instalado && Juego.Abierto(carpeta));
                        Pasada(m, carpeta, reparar, anterior, soloFondo);
                        break;
                    }
                    catch (PausaException)
                    {
                        Registro.Escribir("Descarga en pausa.");
                        Cambiar(delegate(Situacion x)
                        { x.Modo = "pausa"; x.Velocidad = 0; x.Reintento = 0; });
                        return;
                    }
                    catch (Exception ex)
                    {
                        FalloLanzador f = Traducir(ex);
                        bool internet = f.Clave == "red_cortada" || f.Clave == "web_caida";
                        // Only network failures are retried, and only while no pause is pending.
                        // Every other failure ends the run at once.
                        if (internet && cortes < MaxCortes && !pausaPedida)
                        {
                            cortes++;
                            int espera = Math.Min(60, 5 * cortes);
                            Registro.Escribir("Sin conexión (" + f.Clave +
                                (f.Detalle != null ? ": " + f.Detalle : "") + "): intento " + cortes + " de "
                                + MaxCortes + " en " + espera + " s.");
                            // The countdown returns false when a pause is requested, which ends
                            // the run in "pausa".
                            if (!EsperarReintento(espera))
                            {
                                Cambiar(delegate(Situacion x)
                                { x.Modo = "pausa"; x.Velocidad = 0; x.Reintento = 0; });
                                return;
                            }
                            continue;
                        }
                        Registro.Escribir("Actualización fallida: " + ex);
                        // A failure during background downloads is shown as a pause with the error
                        // key, because the installed game still works.
                        if (Ahora.Segundo)
                        {
                            // Se bajaba en segundo plano: se muestra pausada, no
                            // como un fallo.
                            Cambiar(delegate(Situacion x)
                            { x.Modo = "pausa"; x.Error = f.Clave; x.ErrorDetalle = f.Detalle;
                              x.Velocidad = 0; x.Reintento = 0; });
                        }
                        else
                        Cambiar(delegate(Situacion x)
                        { x.Modo = "error"; x.Error = f.Clave; x.ErrorDetalle = f.Detalle;
                          x.Velocidad = 0; x.PuedeJugar = false; x.Segundo = false; x.Reintento = 0; });
                        break;
                    }
                }
            }
            finally
            {
                // Cleanup runs on every exit path, including pause and self-update. Flags, limiter
                // and download limit are reset before the follow-up requests are read.
                ocupado = false;
                segundoPlano = false;
                regionBajando = null;
                motor = null;
                System.Threading.Timer l = limitador; limitador = null;
                if (l != null) l.Dispose();
                AjustarLimite();
                ActualizarLibre();
                PonerRegiones(manifiesto);
                // Follow-ups are posted to the interface thread only after ocupado is false, so
                // Actualizar and Jugar are not refused as busy.
                if (reactualizar)
                {
                    reactualizar = false;
                    IVista v = vista;
                    if (v != null) v.EnInterfaz(delegate { Actualizar(false); });
                }
                if (jugarDespues)
                {
                    jugarDespues = false;
                    IVista v = vista;
                    if (v != null) v.EnInterfaz(delegate { Jugar(); });
                }
            }
        }

        /// <summary>
        /// Counts down one second at a time in ten 100 ms sleeps, so a pause is noticed within
        /// about 100 ms. Example: 15 gives 15 visible steps from 15 to 1, then the phase returns to
        /// "comprobando".
        /// </summary>
        private bool EsperarReintento(int seg)
        {
            for (int s = seg; s > 0; s--)
            {
                if (pausaPedida) return false;
                int restante = s;
                Cambiar(delegate(Situacion x) { x.Reintento = restante; x.Velocidad = 0; });
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(100);
                    if (pausaPedida) return false;
                }
            }
            Cambiar(delegate(Situacion x) { x.Reintento = 0; x.Fase = "comprobando"; });
            return true;
        }

        private void Pasada(Motor m, string carpeta, bool reparar, string anterior, bool soloSegundo)
        {
            byte[] bytesManifiesto = null;
            ManifiestoUE5 nuevo;
            bool sinWeb = false;
            // Background-only passes read the installed manifest and never call the web, so a
            // running game is not disturbed by a new version.
            if (soloSegundo)
            {
                // El juego sigue abierto: con la lista instalada basta, sin tocar
                // la web.
                nuevo = Motor.LeerInstalado(carpeta);
                if (nuevo == null) throw new FalloLanzador("otro",
                    "No hay una instalación con la que seguir.", null);
                // In these two branches the engine gets the installed manifest's bytes instead of
                // the web's.
                bytesManifiesto = File.ReadAllBytes(Motor.RutaInstalado(carpeta));
                manifiesto = nuevo;
                PonerRegiones(nuevo);
                Cambiar(delegate(Situacion x) { x.Version = nuevo.version; });
            }
            else
            {
                // Si no hay web y ya hay un juego instalado, se sigue con el que
                // hay: una caída de la web no puede impedir jugar.
                try { nuevo = BajarManifiesto(out bytesManifiesto); }
                catch (FalloLanzador fallo)
                {
                    ManifiestoUE5 instalado = Motor.LeerInstalado(carpeta);
                    // Only "web_caida" with an existing install falls back to the installed
                    // version. A bad key, a bad signature or a wrong list still fails.
                    if (fallo.Clave != "web_caida" || instalado == null) throw;
                    Registro.Escribir("Web de descargas sin respuesta (" + fallo.Detalle
                        + "): se usa la versión instalada " + instalado.version);
                    nuevo = instalado;
                    // Se usa la lista instalada en lugar de la de la web.
                    bytesManifiesto = File.ReadAllBytes(Motor.RutaInstalado(carpeta));
                    sinWeb = true;
                }
                // The manifest is published before any files change, so the screen and server
                // probe follow the version being applied.
                manifiesto = nuevo;
                long necesita = TotalElegido(nuevo);
                long primera = TotalPrimera(nuevo);
                Cambiar(delegate(Situacion x)
                { x.Version = nuevo.version; x.Necesita = necesita;
                  x.Primera = primera; });
                PonerRegiones(nuevo);
                // When a newer launcher is applied, the process restarts, so the rest of the pass
                // is skipped and Trabajar ends normally.
                if (!sinWeb && ActualizarseASiMismo(nuevo, m)) return;
            }
            List<string> elegidas = nuevo.RegionesElegidas(Ajustes.Regiones);
            // A manifest with regions and no saved choice gets its default saved, so later changes
            // compare against a real value.
            if (nuevo.TieneRegiones && Ajustes.Regiones == null)
            {
                // La elección por defecto del manifiesto se guarda en los ajustes.
                Ajustes.Regiones = ManifiestoUE5.UnirRegiones(elegidas);
                Ajustes.Guardar();
            }
            // Se deja lo obligatorio y lo elegido que ya está bajado.
            List<string> hechasAntes = Motor.LeerRegiones(carpeta) ?? new List<string>();
            // First batch: every required region, plus chosen ones already on disk. Example: A
            // required, B chosen and present, C chosen but missing gives "A,B" now and C later.
            List<string> aDejar = nuevo.TieneRegiones
                ? nuevo.regiones.Where(r => r.obligatoria || (elegidas.Contains(r.id) && hechasAntes.Contains(r.id)))
                                .Select(r => r.id).ToList()
                : new List<string>();
            string versionAntes = Ahora.Previa;
            if (!soloSegundo)
            {
                // Primera tanda: lo obligatorio y lo elegido ya bajado; el resto
                // se baja después.
                m.RegionesElegidas = ManifiestoUE5.UnirRegiones(aDejar);
                // Runs with the first batch only, so the game can be played as soon as required
                // content is ready.
                m.Ejecutar(nuevo, bytesManifiesto, reparar);
                // The signature is stored only for web manifests, so an offline pass does not mark
                // an old list as current.
                if (!sinWeb) GuardarFirmaInstalada();
                PonerRegiones(nuevo);
                AsegurarPrerrequisitos(nuevo, m);
                Registro.Escribir((reparar ? "Reparación" : "Comprobación") + " correcta de "
                    + nuevo.version + (aDejar.Count > 0 ? " (primera tanda: " + string.Join(",", aDejar.ToArray()) + ")" : "")
                    + ": bajado " + m.Bajado + " B, aprovechado " + m.Reutilizado + " B, comprobado "
                    + m.Verificado + " B, " + m.Cambiados + " archivos.");
            }
            // Regiones elegidas que aún faltan: se bajan en segundo plano.
            List<string> hechas = Motor.LeerRegiones(carpeta) ?? new List<string>();
            // After an offline fallback no regions are fetched, since downloads need the web.
            List<string> pendientes = sinWeb && !soloSegundo ? new List<string>()
                : elegidas.Where(id => !hechas.Contains(id)).ToList();
            if (pendientes.Count == 0)
            {
                Cambiar(delegate(Situacion x)
                {
                    // "sinweb" tells Vigilar to retry the web later even when the signature would
                    // match.
                    x.Modo = sinWeb ? "sinweb" : "aldia"; x.Fase = "aldia"; x.PuedeJugar = true;
                    x.Hecho = x.Total = 1; x.Velocidad = 0; x.Anterior = anterior; x.Segundo = false;
                    x.RegionActual = null;
                });
                if (reparar) Aviso("reparado", m.Cambiados.ToString());
                if (!sinWeb && !soloSegundo && versionAntes != null && versionAntes != nuevo.version)
                    Aviso("actualizado", nuevo.version);
                // The play request is deferred to Trabajar's finally block because ocupado is
                // still true here, and Jugar would refuse.
                if (JugarAlTerminar)
                {
                    JugarAlTerminar = false;
                    // Jugar runs from Trabajar's finally block, once ocupado is clear.
                    jugarDespues = true;
                }
                FinDeTrabajo();
                return;
            }
            // Set before the play request below, because Jugar lets a busy launcher start the game
            // only while this is true.
            segundoPlano = true;
            Registro.Escribir("Se puede jugar. Regiones por bajar en segundo plano: "
                + string.Join(",", pendientes.ToArray()));
            Cambiar(delegate(Situacion x)
            {
                x.Modo = "segundo"; x.Fase = "descargando"; x.PuedeJugar = true; x.Segundo = true;
                x.Hecho = 0; x.Total = 0; x.Velocidad = 0; x.Error = null; x.ErrorDetalle = null;
                x.Anterior = anterior; x.RegionN = 0; x.RegionDe = pendientes.Count;
            });
            if (reparar && !soloSegundo) Aviso("reparado", m.Cambiados.ToString());
            if (!soloSegundo && versionAntes != null && versionAntes != nuevo.version)
                Aviso("actualizado", nuevo.version);
            // While regions download, the speed limit is re-checked at once and every 15 s, so it
            // follows the game opening and closing.
            IniciarLimitador();
            if (JugarAlTerminar)
            {
                JugarAlTerminar = false;
                IVista v = vista;
                v.EnInterfaz(delegate { Jugar(); });
            }
            // Each pending region gets its own background Motor with SoloRegiones set to that id.
            // The chosen list given to it is what is already on disk plus this id. An exception
            // here ends the pass and goes to Trabajar's handling.
            for (int i = 0; i < pendientes.Count; i++)
            {
                string id = pendientes[i];
                RegionUE5 r = nuevo.Region(id);
                int n = i + 1;
                regionBajando = id;
                Cambiar(delegate(Situacion x)
                {
                    x.RegionActual = r.nombre;
                    x.RegionActualEn = string.IsNullOrEmpty(r.en) ? r.nombre : r.en;
                    x.RegionN = n; x.Hecho = 0; x.Total = 0; x.Velocidad = 0;
                });
                PonerRegiones(nuevo);
                Motor motorRegion = CrearMotor(carpeta, null, true);
                motor = motorRegion;
                List<string> con = new List<string>(Motor.LeerRegiones(carpeta) ?? new List<string>());
                if (!con.Contains(id)) con.Add(id);
                motorRegion.RegionesElegidas = ManifiestoUE5.UnirRegiones(con);
                motorRegion.SoloRegiones = new string[] { id };
                motorRegion.Ejecutar(nuevo, bytesManifiesto, false);
                Registro.Escribir("Región «" + id + "» lista: bajado " + motorRegion.Bajado
                    + " B, aprovechado " + motorRegion.Reutilizado + " B, " + motorRegion.Cambiados + " archivos.");
                PonerRegiones(nuevo);
                Aviso("region_lista", r.nombre);
            }
            // Cleared before the final state, so the region list no longer shows a download in
            // progress.
            regionBajando = null;
            Cambiar(delegate(Situacion x)
            {
                x.Modo = "aldia"; x.Fase = "aldia"; x.PuedeJugar = true; x.Segundo = false;
                x.RegionActual = null;
                x.Hecho = x.Total = 1; x.Velocidad = 0;
            });
            Aviso("regiones_listas", null);
            FinDeTrabajo();
        }

        /// <summary>
        /// Termina un trabajo: si quedó una versión nueva pendiente y no hay juego
        /// abierto, pide actualizar; si el juego está abierto y el launcher
        /// escondido, cierra el launcher.
        /// </summary>
        private void FinDeTrabajo()
        {
            // A game is open only when a folder is set and Juego.Abierto reports it.
            bool abierto = !string.IsNullOrEmpty(Carpeta) && Juego.Abierto(Carpeta);
            if (versionPendiente != null && !abierto)
            {
                // Se publicó un juego nuevo mientras se bajaba: se actualiza al
                // terminar.
                versionPendiente = null;
                // Trabajar's finally block reads this flag and starts a fresh Actualizar for the
                // newer version.
                reactualizar = true;
                return;
            }
            // The launcher closes only if it is hidden behind an open game, the user did not ask
            // to stay, and "minimizar" is not the play setting.
            if (abierto && !NoCerrarAlJugar && escondido &&
                Ajustes.AlJugar != "minimizar")
            {
                Registro.Escribir("Descargas en segundo plano terminadas con el juego abierto: "
                    + "el launcher se cierra (queda lo bajado).");
                IVista v = vista;
                if (v != null) v.EnInterfaz(delegate { v.Cerrar(); });
            }
        }

        private void AjustarLimite()
        {
            // 0 means no limit. A limit applies only while the game is open; Trabajar's cleanup
            // sets it back to 0 once no game is running.
            long bps = 0;
            try
            {
                if (Ajustes.LimiteJuego > 0 && !string.IsNullOrEmpty(Carpeta) && Juego.Abierto(Carpeta))
                    bps = Ajustes.LimiteJuego * 1048576L;
            }
            catch { }
            // Interlocked writes the 64-bit value in one step for threads reading it at the same
            // time.
            Interlocked.Exchange(ref Red.LimiteBps, bps);
        }

        private void IniciarLimitador()
        {
            System.Threading.Timer viejo = limitador;
            // The new timer is stored before the old one is disposed. It runs at once and then
            // every 15 s.
            limitador = new System.Threading.Timer(delegate { AjustarLimite(); }, null, 0, 15000);
            if (viejo != null) viejo.Dispose();
        }

        private void AsegurarPrerrequisitos(ManifiestoUE5 m, Motor mot)
        {
            if (SinPrerrequisitos) return;
            // Skipped with SinPrerrequisitos. Phase and progress go into the state, and the
            // Motor's Parar flag lets a pause stop the check.
            Prerrequisitos.Asegurar(m.Prerrequisito("vcredist-x64"),
                delegate(string f)
                {
                    Cambiar(delegate(Situacion x)
                    { x.Fase = f; x.Hecho = 0; x.Total = 0; x.Velocidad = 0; x.Archivo = null; });
                },
                delegate(long h, long t)
                {
                    Cambiar(delegate(Situacion x) { x.Fase = "prerrequisitos"; x.Hecho = h; x.Total = t; });
                },
                delegate { return mot.Parar; });
        }

        public void Pausar()
        {
            // The flag is set before the current Motor is stopped, so retry waits and motors
            // created afterwards also see the pause.
            pausaPedida = true;
            Motor m = motor;
            if (m != null) m.Parar = true;
        }

        public void Seguir()
        {
            // Resuming starts a fresh update that checks files again. It does nothing while work
            // is still running.
            if (!ocupado) Actualizar(false);
        }

        private void Aviso(string clave, string detalle)
        {
            IVista v = vista;
            if (v != null)
                v.EnInterfaz(delegate
                {
                    v.Aviso(clave, detalle);
                    Bandeja b = Bandeja;
                    // Tray balloons only show for finished regions, and only while the launcher is
                    // hidden behind the game.
                    if (b != null && escondido && clave == "region_lista")
                        b.Globo(clave, detalle);
                });
        }

        private void Vigilar()
        {
            try
            {
                // Skipped with no install, or on a private channel with no key header yet.
                if (!Instalado) return;
                if (!Canales.Actual.Publico && Red.Autorizacion == null) return;
                if (ocupado)
                {
                    // While busy, only background region work is checked. A foreground pass will
                    // pick up any new manifest itself.
                    if (!segundoPlano) return;
                    // Se están bajando las regiones que faltan: si la firma es
                    // igual a la instalada, no hay cambios publicados.
                    if (FirmaIgualALaInstalada()) return;
                    byte[] bytesEnWeb;
                    ManifiestoUE5 enWeb = BajarManifiesto(out bytesEnWeb);
                    ManifiestoUE5 enDisco = Motor.LeerInstalado(Carpeta);
                    // During background work a newer version is only noted, and it is installed
                    // when the game closes or the work ends. The balloon shows once per version.
                    if (enDisco != null && enDisco.version != enWeb.version)
                    {
                        versionPendiente = enWeb.version;
                        if (versionAvisada != enWeb.version)
                        {
                            versionAvisada = enWeb.version;
                            Registro.Escribir("Versión nueva publicada mientras se baja en segundo plano: " + enWeb.version
                                + " (se instala al cerrar el juego).");
                            Bandeja b = Bandeja;
                            IVista v = vista;
                            if (b != null && v != null)
                                v.EnInterfaz(delegate { b.Globo("version_nueva", enWeb.version); });
                        }
                    }
                    return;
                }
                // Con el juego abierto no se baja ni se repara nada.
                if (Juego.Abierto(Carpeta)) return;
                Situacion ahora = Ahora;
                if (ahora.Modo != "aldia" && ahora.Modo != "sinweb") return;
                // Si no han cambiado ni el manifiesto ni la lista de archivos,
                // no hay nada que mirar: no se baja el manifiesto completo.
                if (ahora.Modo == "aldia" && FirmaIgualALaInstalada()) return;
                byte[] bytes;
                ManifiestoUE5 nuevo = BajarManifiesto(out bytes);
                ManifiestoUE5 instalado = Motor.LeerInstalado(Carpeta);
                // A newer launcher alone also triggers an update, since Pasada's self-update step
                // handles it.
                bool masNuevo = nuevo.lanzador != null && new Version(nuevo.lanzador.version) > new Version(VersionLanzador);
                if (instalado == null || instalado.version != nuevo.version || masNuevo || ahora.Modo == "sinweb")
                {
                    Registro.Escribir("Versión nueva publicada: " + nuevo.version);
                    IVista v = vista;
                    v.EnInterfaz(delegate { Actualizar(false); });
                }
            }
            catch (Exception e) { Registro.Escribir("Vigía de versiones: " + e.Message); }
        }

        /// <summary>
        /// Removes files left by a self-update: "WelneLor.exe.viejo-*" copies and a stray ".nuevo".
        /// Each delete failure is ignored, for example for a file still in use.
        /// </summary>
        public static void LimpiarApartados(string carpeta)
        {
            try
            {
                foreach (string f in Directory.GetFiles(carpeta, NombreExe + ".viejo-*"))
                    try { File.Delete(f); } catch { }
                string nuevo = Path.Combine(carpeta, NombreExe + ".nuevo");
                if (File.Exists(nuevo)) try { File.Delete(nuevo); } catch { }
            }
            catch { }
        }

        private bool ActualizarseASiMismo(ManifiestoUE5 m, Motor mot)
        {
            if (m.lanzador == null) return false;
            // Versions are compared numerically, so "1.10.0" counts as newer than "1.9.0". An
            // equal or older web version does nothing.
            Version enWeb = new Version(m.lanzador.version), aqui = new Version(VersionLanzador);
            if (enWeb <= aqui) return false;
            string mio = Path.Combine(Carpeta, NombreExe);
            string nuevo = mio + ".nuevo";
            Registro.Escribir("Launcher nuevo publicado: " + aqui + " -> " + enWeb);
            Cambiar(delegate(Situacion x) { x.Modo = "reiniciando"; x.Fase = "lanzador"; });
            // The new exe is fetched beside the current one. The current exe is then renamed aside
            // with a ticks suffix, and the new file takes its name.
            mot.ObtenerSuelto(m.lanzador, nuevo);
            if (File.Exists(mio))
                File.Move(mio, mio + ".viejo-" + DateTime.UtcNow.Ticks);
            File.Move(nuevo, mio);
            Registro.Escribir("Launcher " + enWeb + " puesto en " + mio + "; se reinicia.");
            // The restarted process gets this process's id after --reinicio, plus the current
            // switches, so a --jugar request survives the restart.
            string extra = "--reinicio " + Process.GetCurrentProcess().Id
                + (Auto ? " --auto" : "") + (JugarAlTerminar ? " --jugar" : "")
                + (SinAccesos ? " --sin-accesos" : "") + (SinPrerrequisitos ? " --sin-prerrequisitos" : "")
                + (NoCerrarAlJugar ? " --no-cerrar" : "") + (CanalArg != null ? " --canal " + CanalArg : "");
            Process.Start(new ProcessStartInfo(mio, extra) { UseShellExecute = false, WorkingDirectory = Carpeta });
            IVista v = vista;
            v.EnInterfaz(delegate { v.Cerrar(); });
            return true;
        }

        public void Jugar()
        {
            Situacion s = Ahora;
            // Busy blocks playing except during background region downloads.
            if (ocupado && !segundoPlano)
            {
                vista.Aviso("ocupado", null);
                return;
            }
            // Nothing happens, and no notice is shown, when play is not allowed yet or no manifest
            // is loaded.
            if (!s.PuedeJugar || manifiesto == null) return;
            if (Juego.Abierto(Carpeta))
            {
                vista.Aviso("juego_abierto", null);
                return;
            }
            // DateTime.MinValue sets no time limit, so servers from the previous session's game
            // log are recorded before a new session starts.
            RegistrarServidores("Partida anterior", DateTime.MinValue);
            DateTime antesDeJugar = DateTime.Now;
            string args;
            Process p;
            try { p = Juego.Abrir(Carpeta, manifiesto, Ajustes, VersionLanzador, out args); }
            catch (Exception e)
            {
                Registro.Escribir("No se pudo abrir el juego: " + e);
                vista.Aviso("error_juego", e.Message);
                return;
            }
            UltimoJuego = p;
            UltimosArgumentos = args;
            Registro.Escribir("Juego " + manifiesto.version + " abierto: " + args);
            vista.Aviso("abriendo", null);
            vista.Ocultar(true);
            // The launcher stays around, hidden, when asked not to close, when regions are still
            // downloading, or when the play setting is "minimizar".
            bool quedarse = NoCerrarAlJugar || segundoPlano || Ajustes.AlJugar == "minimizar";
            escondido = true;
            // The download limit is applied now that the game is open.
            AjustarLimite();
            if (segundoPlano)
            {
                Bandeja b = Bandeja;
                if (b != null) b.Mostrar(true);
            }
            // A watcher waits up to 10 s for the game. A non-zero exit in that time counts as an
            // early crash and brings the window back with a notice.
            ThreadPool.QueueUserWorkItem(delegate
            {
                int codigo = 0; bool salio = false;
                try { salio = p.WaitForExit(10000); if (salio) codigo = p.ExitCode; } catch { }
                IVista v = vista;
                if (salio) AjustarLimite();
                v.EnInterfaz(delegate
                {
                    if (salio && codigo != 0)
                    {
                        Registro.Escribir("El juego se cerró al arrancar, código " + codigo);
                        escondido = false;
                        Bandeja b = Bandeja;
                        if (b != null) b.Mostrar(false);
                        v.Ocultar(false);
                        v.Aviso("cerrado_pronto", codigo.ToString());
                    }
                    else if (NoCerrarAlJugar || (salio && quedarse))
                    {
                        escondido = false;
                        Bandeja b = Bandeja;
                        if (b != null) b.Mostrar(false);
                        v.Ocultar(false);
                    }
                    else if (!quedarse) v.Cerrar();
                });
                // With NoCerrarAlJugar, the game log is polled every 2 s for up to 3 minutes for
                // login servers written since launch; the watcher then waits for exit to lift the
                // limit.
                if (NoCerrarAlJugar)
                {
                    DateTime tope = DateTime.Now.AddMinutes(3);
                    while (DateTime.Now < tope && Juego.Abierto(Carpeta))
                    {
                        if (RegistrarServidores("Servidores del login", antesDeJugar)) break;
                        Thread.Sleep(2000);
                    }
                    // El límite de descarga vuelve a contar cuando se cierra el juego.
                    try { p.WaitForExit(); } catch { }
                    AjustarLimite();
                }
                else if (quedarse && !salio)
                {
                    try { p.WaitForExit(); } catch { }
                    Registro.Escribir("El juego se cerró.");
                    escondido = false;
                    AjustarLimite();
                    v.EnInterfaz(delegate
                    {
                        Bandeja b = Bandeja;
                        if (b != null) b.Mostrar(false);
                        v.Ocultar(false);
                        if (versionPendiente != null && !ocupado)
                        {
                            versionPendiente = null;
                            Actualizar(false);
                        }
                        else if (versionPendiente != null)
                            reactualizar = true;
                    });
                }
            });
        }

        private bool RegistrarServidores(string titulo, DateTime desde)
        {
            // Reads servers from the game's log written since desde. The return value tells the
            // caller whether any were found.
            List<string> hosts = Juego.ListaServidores(Juego.RutaRegistroJuego, desde);
            if (hosts.Count == 0) return false;
            Registro.Escribir(titulo + ": " + string.Join(" | ", hosts.ToArray()));
            return true;
        }

        public void CambiarIdioma(string i)
        {
            // Only "es" and "en" are accepted; any other value is ignored without a notice.
            if (i == "es" || i == "en")
            {
                Ajustes.Idioma = i;
                Ajustes.IdiomaElegido = true;
                Ajustes.Guardar();
            }
        }

        public void CambiarVideo(bool v)
        {
            Ajustes.Video = v;
            Ajustes.Guardar();
        }

        public void CambiarSilencio(bool v)
        {
            Ajustes.Silencio = v;
            Ajustes.Guardar();
        }

        public void CambiarAlJugar(string v)
        {
            // Only the two known play options are stored; anything else is ignored.
            if (v == "minimizar" || v == "cerrar")
            {
                Ajustes.AlJugar = v;
                Ajustes.Guardar();
            }
        }

        public void CambiarModo(string m)
        {
            if (Ajustes.Modos.Contains(m))
            {
                Ajustes.Modo = m;
                Ajustes.Guardar();
            }
        }

        public void CambiarCalidad(int c)
        {
            // Quality must be 0..3, and out-of-range values are ignored.
            if (c >= 0 && c <= 3)
            {
                Ajustes.Calidad = c;
                Ajustes.Guardar();
            }
        }

        public void CambiarLimite(int mbs)
        {
            // Only values from Ajustes.Limites are stored. The new limit applies at once if the
            // game is running.
            if (Ajustes.Limites.Contains(mbs))
            {
                Ajustes.LimiteJuego = mbs;
                Ajustes.Guardar();
                AjustarLimite();
            }
        }

        public void CambiarResolucion(string texto)
        {
            // Expects "widthxheight", for example "1920x1080". Only sizes in Resolucion.Lista are
            // saved.
            string[] p = (texto ?? "").Split('x');
            int ancho, alto;
            if (p.Length == 2 && int.TryParse(p[0], out ancho) && int.TryParse(p[1], out alto)
                && Resolucion.Lista().Any(r => r.Ancho == ancho && r.Alto == alto))
            {
                Ajustes.Ancho = ancho;
                Ajustes.Alto = alto;
                Ajustes.Guardar();
            }
        }

        public void ElegirCarpetaInstalacion()
        {
            // Only proposes a folder for the install screen; nothing is saved until Instalar.
            string elegida = vista.ElegirCarpeta(s.Carpeta);
            if (elegida == null) return;
            // A "WelneLor" subfolder is added unless the choice already ends with that name, so
            // "D:\Juegos" becomes "D:\Juegos\WelneLor".
            if (!elegida.EndsWith("WelneLor", StringComparison.OrdinalIgnoreCase))
                elegida = Path.Combine(elegida, "WelneLor");
            Cambiar(delegate(Situacion x) { x.Carpeta = elegida; });
            ThreadPool.QueueUserWorkItem(delegate { ActualizarLibre(); });
        }

        public void CambiarCarpeta(string nueva)
        {
            if (ocupado) { vista.Aviso("ocupado", null); return; }
            if (nueva == null) nueva = vista.ElegirCarpeta(Carpeta);
            if (nueva == null) return;
            if (!nueva.EndsWith("WelneLor", StringComparison.OrdinalIgnoreCase))
                nueva = Path.Combine(nueva, "WelneLor");
            nueva = Path.GetFullPath(nueva).TrimEnd('\\');
            // The old folder is only remembered when it holds an install. Choosing the same folder
            // again does nothing.
            string vieja = Instalado ? Carpeta : null;
            if (vieja != null && string.Equals(vieja, nueva, StringComparison.OrdinalIgnoreCase)) return;
            if (vieja != null && Juego.Abierto(vieja))
            {
                vista.Aviso("juego_abierto", null);
                return;
            }
            // The game must be closed and the new folder valid before anything is created or
            // copied.
            if (!Ajustes.CarpetaValida(nueva)) { vista.Aviso("carpeta_mala", nueva); return; }
            try
            {
                Directory.CreateDirectory(nueva);
                // No se copia sobre sí mismo al volver a la carpeta de la que arrancó.
                if (!string.Equals(Path.GetFullPath(Exe), Path.Combine(nueva, NombreExe), StringComparison.OrdinalIgnoreCase))
                    File.Copy(Exe, Path.Combine(nueva, NombreExe), true);
                MarcaInternet.Quitar(Path.Combine(nueva, NombreExe));
                if (!SinAccesos)
                {
                    Accesos.Crear(Path.Combine(nueva, NombreExe));
                    EntradaWindows.Escribir(Path.Combine(nueva, NombreExe), nueva, VersionLanzador, 0);
                }
            }
            catch (Exception e) { vista.Aviso("carpeta_mala", e.Message); return; }
            Ajustes.Carpeta = nueva;
            Ajustes.Guardar();
            Registro.Escribir("Carpeta del juego: " + (vieja ?? "(ninguna)") + " -> " + nueva);
            Cambiar(delegate(Situacion x) { x.Carpeta = nueva; });
            // The old folder is passed on as anterior, so the Motor can look in it through
            // OtrasInstalaciones. Pasada stores it in Anterior for BorrarAnterior.
            Actualizar(false, vieja);
        }

        public void BorrarAnterior()
        {
            Situacion s = Ahora;
            string vieja = s.Anterior;
            // Does nothing while busy, with no previous folder, or when the previous folder is the
            // current one.
            if (vieja == null || ocupado || string.Equals(vieja, Carpeta, StringComparison.OrdinalIgnoreCase)) return;
            if (Juego.Abierto(vieja)) { vista.Aviso("juego_abierto", null); return; }
            try
            {
                // Only the known subfolders and the launcher copy are removed. The folder itself
                // is deleted only if nothing else is left in it.
                foreach (string sub in new string[] { "juego", ".lanzador" })
                {
                    string d = Path.Combine(vieja, sub);
                    if (Directory.Exists(d)) Directory.Delete(d, true);
                }
                string exe = Path.Combine(vieja, NombreExe);
                // The running launcher is never deleted, even when it lives in the old folder.
                if (File.Exists(exe) && !string.Equals(exe, Exe, StringComparison.OrdinalIgnoreCase))
                    File.Delete(exe);
                if (Directory.Exists(vieja) && !Directory.EnumerateFileSystemEntries(vieja).Any())
                    Directory.Delete(vieja);
                Registro.Escribir("Instalación anterior borrada: " + vieja);
                Cambiar(delegate(Situacion x) { x.Anterior = null; });
                vista.Aviso("anterior_borrada", null);
            }
            catch (Exception e) { vista.Aviso("otro", e.Message); }
            // Free space is refreshed after success or failure, since a partial delete also frees
            // space.
            ActualizarLibre();
        }

        public void AbrirCarpeta()
        {
            try
            {
                if (Directory.Exists(Carpeta)) Process.Start("explorer.exe", "\"" + Carpeta + "\"");
            }
            catch (Exception e) { Registro.Escribir("No se pudo abrir la carpeta: " + e.Message); }
        }

        public void AbrirRegistros()
        {
            try
            {
                // Uses the first log folder that exists: the user's local app data, then the
                // install's game folder, and otherwise Datos.Carpeta.
                string[] posibles = new string[] {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "GalteRia", "Saved", "Logs"),
                    string.IsNullOrEmpty(Carpeta) ? null
                        : Path.Combine(Carpeta, "juego", "GalteRia", "Saved", "Logs")
                };
                string carpeta = posibles.FirstOrDefault(c => c != null && Directory.Exists(c));
                Process.Start("explorer.exe", "\"" + (carpeta ?? Datos.Carpeta) + "\"");
            }
            catch (Exception e) { Registro.Escribir("No se pudo abrir los registros: " + e.Message); }
        }

        private string NombreServidor()
        {
            ManifiestoUE5 m = manifiesto;
            return m == null || m.servidor == null ? null : m.servidor.nombre;
        }

        /// <summary>
        /// Without a manifest the status is "comprobando" with -1 for ping and players. Otherwise
        /// the web status is read when allowed, and the game server is probed.
        /// </summary>
        public void ConsultarServidor()
        {
            ManifiestoUE5 m = manifiesto;
            string estado = "comprobando";
            int ms = -1;
            int jugadores = -1;
            if (m != null)
            {
                bool webOk = false;
                if (Red.Autorizacion != null || Canales.Actual.Publico)
                {
                    try
                    {
                        byte[] est = Red.Leer(Red.Url("estado.json"), 16384, 6000);
                        using (MemoryStream flujo = new MemoryStream(est))
                        {
                            EstadoWeb e = (EstadoWeb)new DataContractJsonSerializer(typeof(EstadoWeb)).ReadObject(flujo);
                            if (e != null)
                            {
                                webOk = true;
                                // Web status says "linea" only when login and game are both up,
                                // and "mantenimiento" otherwise.
                                estado = e.login && e.juego ? "linea" : "mantenimiento";
                                jugadores = e.jugadores;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Red.ErrorHttp he = e as Red.ErrorHttp;
                        // A missing status file (404) or a rejected key is normal and not logged.
                        if (he == null || (he.Codigo != 404 && !he.ClaveRechazada))
                            Registro.Escribir("estado.json: " + e.Message);
                    }
                }
                string host; int puerto;
                Juego.Servidor(m, out host, out puerto);
                ms = Red.Sondear(host, puerto, 4000);
                // Without web status, the probe alone decides between "linea" and "caido". With
                // it, a failed probe (negative ms) still overrides it as "caido". Example: login
                // and game up but probe -1 gives "caido".
                if (!webOk) estado = ms >= 0 ? "linea" : "caido";
                else if (ms < 0) estado = "caido";
            }
            // Cached so a repeated Arrancar can show the result again.
            ultimoServidor = estado;
            ultimoMs = ms;
            ultimosJugadores = jugadores;
            IVista v = vista;
            string nombre = NombreServidor();
            if (v != null) v.EnInterfaz(delegate { v.Servidor(estado, nombre, ms, jugadores); });
        }

        private void CargarNoticias()
        {
            // Tries the web first when allowed, then the bundled noticias.json, and finally an
            // empty list, so the view always gets a list.
            List<Noticia> lista = null;
            if (Red.Autorizacion != null || Canales.Actual.Publico)
            {
                try { lista = LeerNoticias(Red.Leer(Red.Url("noticias.json"), 65536, 8000)); }
                catch (Exception e) { Registro.Escribir("Novedades de la web: " + e.Message); }
            }
            if (lista == null)
            {
                try
                {
                    lista = LeerNoticias(File.ReadAllBytes(
                        Path.Combine(Recursos.Carpeta, "web", "noticias.json")));
                }
                catch (Exception e) { Registro.Escribir("Novedades del launcher: " + e.Message); }
            }
            if (lista == null) lista = new List<Noticia>();
            IVista v = vista;
            if (v != null) v.EnInterfaz(delegate { v.Noticias(lista); });
        }

        private static string Recortar(string s, int max)
        {
            // Trims and then truncates with an ellipsis that counts toward max. Example: 30
            // characters with max 24 gives 23 characters plus "…".
            if (s == null) return null;
            s = s.Trim();
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        private static List<Noticia> LeerNoticias(byte[] datos)
        {
            // Data over 65536 bytes, a null payload or a list without items gives null, so the
            // caller falls back to the bundled file.
            if (datos == null || datos.Length > 65536) return null;
            ListaNoticias l;
            using (MemoryStream ms = new MemoryStream(datos))
                l = (ListaNoticias)new DataContractJsonSerializer(typeof(ListaNoticias)).ReadObject(ms);
            if (l == null || l.noticias == null) return null;
            // Items with blank Spanish text are skipped and at most 5 are kept. The date is cut to
            // 24 characters and each text to 200.
            return l.noticias.Where(n => n != null && !string.IsNullOrWhiteSpace(n.es)).Take(5)
                .Select(n => new Noticia { fecha = Recortar(n.fecha, 24), es = Recortar(n.es, 200), en = Recortar(n.en, 200) })
                .ToList();
        }

        public void Parar()
        {
            // Pauses any running work first, then disposes all four timers. It does not wait for
            // the worker thread to end.
            Pausar();
            foreach (System.Threading.Timer t in new System.Threading.Timer[] { pintor, sondeo, vigia, limitador })
                if (t != null) t.Dispose();
        }
    }
}
