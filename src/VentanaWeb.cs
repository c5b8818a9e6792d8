/*
 * Hosts the launcher's interface as a local web page inside a borderless WinForms window, using
 * WebView2, and implements IVista so the Lanzador can push state into that page. Outgoing state is
 * serialized with Json and posted as web messages. Messages the page posts back are parsed as
 * "order:data" strings and dispatched to Lanzador methods. Saved messages sent before the page
 * reports "listo" are kept per type and replayed once it does. The window also mutes and pauses
 * the page while the game runs or the window is minimized or hidden, and it falls back to the
 * simple view through Contexto when WebView2 cannot start or its browser process exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace WelneLor {
internal sealed class VentanaWeb : Form, IVista {
    private readonly Lanzador lanzador;
    private readonly Contexto contexto;
    private readonly WebView2 web;
    /// <summary>
    /// paginaLista turns true on the page's "listo" message and false again when the renderer dies.
    /// cambiando lets the switch to the simple view happen at most once. lanzando blocks a second
    /// "jugar" while the first is still being handled.
    /// </summary>
    private bool paginaLista, cambiando, lanzando;
    /// <summary>
    /// Holds the types of saved messages in the order each was first saved. Replay on "listo"
    /// follows this order, so an early "ajustes" still goes before a later "situacion" even if
    /// ajustes was updated afterwards.
    /// </summary>
    private readonly List<string> orden = new List<string>();
    /// <summary>
    /// Holds the last JSON saved for each type. A newer message of the same type replaces the older
    /// one, so replay sends only the latest state.
    /// </summary>
    private readonly Dictionary<string, string> ultimos = new Dictionary<string, string>();

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr h, int atributo, ref int valor, int tamano);

    /// <summary>
    /// Raised after the page has reported "listo" and the saved messages have been replayed.
    /// </summary>
    public event Action PaginaLista;
    private const string Anfitrion = "lanzador.welnelor.example";
    /// <summary>
    /// Every accepted navigation and every incoming message source must start with this prefix.
    /// </summary>
    private const string Origen = "https://" + Anfitrion + "/";

    private static bool FueraDePantalla { get { return Datos.FueraDePantalla; } }

    public VentanaWeb(Lanzador lanzador, Contexto contexto) {
        this.lanzador = lanzador;
        this.contexto = contexto;
        Text = "L2 Valakas Returns";
        // Sin borde propio: el marco lo pone el contenido de la web.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        // El tamaño va en píxeles FÍSICOS; que el programa no lo reescale.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(11, 7, 5);
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
        // The size is computed from the DPI through CreateGraphics, before the WebView2 control is
        // added.
        ClientSize = Tamano();
        if (FueraDePantalla) {
            // Ventana tapada a propósito: fuera de la pantalla y fuera de la barra de tareas.
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-6000, -6000);
            ShowInTaskbar = false;
        }
        // Uses the same dark background as the form, so nothing light shows before the page
        // paints.
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(web);
        // WebView2 is set up only once the form has been shown. Iniciar is async, so this handler
        // returns at its first await.
        Shown += delegate { this.Iniciar(); };
    }

    // Fuera de la pantalla, la ventana no se activa al mostrarse.
    protected override bool ShowWithoutActivation { get { return FueraDePantalla; } }

    private Size Tamano() {
        // Píxeles físicos según el DPI, sin pasar del 94 % del área de trabajo.
        float k; using (Graphics g = this.CreateGraphics()) k = g.DpiX / 96.0f;
        // Example at 120 DPI (k = 1.25) on a 1280×680 working area: the base is 1375×807, the
        // width ratio is 1203.2/1375 ≈ 0.875 and the height ratio is 639.2/807 ≈ 0.792. So s ≈
        // 0.792 and the result is about 1089×639. On a large screen both ratios exceed 1, s is
        // capped at 1, and the window is never enlarged past the DPI-scaled base.
        int w = (int)(1100 * k), h = (int)(646 * k);
        Rectangle t = Screen.PrimaryScreen.WorkingArea;
        double s = Math.Min(1.0, Math.Min(t.Width * 0.94 / w, t.Height * 0.94 / h));
        return new Size((int)(w * s), (int)(h * s));
    }

    /// <summary>
    /// The extra bits are ORed onto the base values, so the styles WinForms sets itself are kept.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.Style |= 0x000A0000; cp.ClassStyle |= 0x00020000;
        if (FueraDePantalla) cp.ExStyle |= 0x08000080; // WS_EX_NOACTIVATE | TOOLWINDOW
        return cp; } }


    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // Esquinas redondeadas de Windows 11 (en Windows 10 se ignora)
        try { int cuales = 2; DwmSetWindowAttribute(Handle, 33, ref cuales, 4); } catch {}
    }

    // Opción sin la que no pasa nada: si esta Evergreen no las acepta, se sigue.
    private static void Opcional(Action a) { try { a(); } catch (Exception e) { Registro.Escribir("Ajuste de WebView2 no disponible: " + e.Message); } }

    /// <summary>
    /// Null until EnsureCoreWebView2Async in Iniciar has finished, and it stays null if
    /// initialization failed.
    /// </summary>
    public CoreWebView2 Nucleo { get { return web.CoreWebView2; } }
    /// <summary>
    /// Created on first use by ReforzarSonido and reused after that.
    /// </summary>
    private System.Windows.Forms.Timer relojSonido;
    private int segundosSonido;
    private System.Windows.Forms.Timer guardiaJuego;

    // Durante unos segundos se quita cada segundo el silencio de Windows.
    private void ReforzarSonido(int segundos) {
        if (Datos.MudoPorPruebas || IsDisposed) {
            return;
        }
        // Taking the maximum means a shorter request never cuts short a longer one already
        // running: asking for 15 seconds with 40 remaining leaves 40.
        segundosSonido = Math.Max(segundosSonido, segundos);
        if (relojSonido == null) {
            relojSonido = new System.Windows.Forms.Timer { Interval = 1000 };
            relojSonido.Tick += delegate {
                // The counter is decremented before the check, so a request of 15 gives 15 ticks.
                // The tick that stops the timer still performs its unmute.
                if (IsDisposed || --segundosSonido <= 0) {
                    relojSonido.Stop();
                }
                // Silence is checked on every tick, so a change the user makes takes effect at
                // once.
                if (IsDisposed || lanzador.Ajustes.Silencio) {
                    return;
                }
                string linea = SonidoWindows.QuitarSilencio();
                if (linea != null) {
                    Registro.Escribir(linea);
                }
            };
        }
        if (!relojSonido.Enabled) {
            relojSonido.Start();
        }
    }

    /// <summary>
    /// Any exception during environment creation, settings or handler setup ends in the simple
    /// view. The handlers attached here stay in place for the life of the WebView.
    /// </summary>
    private async void Iniciar() {
        try {
            string carpeta = Datos.Carpeta;
            // The browser profile lives in a WebView2 subfolder of Datos.Carpeta. CreateDirectory
            // does nothing if the folder already exists.
            string datosWeb = Path.Combine(carpeta, "WebView2");
            Directory.CreateDirectory(datosWeb);
            CoreWebView2EnvironmentOptions opciones = new CoreWebView2EnvironmentOptions(null, null, null, false, null);
            // Lets the page's video start with sound without a click.
            string argumentos = "--autoplay-policy=no-user-gesture-required";
            // While the window sits off screen, these Chromium switches keep it from being treated
            // as occluded and throttled, so the page keeps running.
            if (FueraDePantalla) argumentos += " --disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows";
            opciones.AdditionalBrowserArguments = argumentos;
            CoreWebView2Environment entorno = await CoreWebView2Environment.CreateAsync(null, datosWeb, opciones);
            await web.EnsureCoreWebView2Async(entorno);
            var cw = web.CoreWebView2;
            var s = cw.Settings;
            s.IsScriptEnabled = true;
            s.IsWebMessageEnabled = true;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDefaultScriptDialogsEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            // Newer settings are wrapped in Opcional because an older runtime may throw on them. A
            // failure there is only logged.
            Opcional(delegate { s.AreBrowserAcceleratorKeysEnabled = false; });
            Opcional(delegate { s.IsPasswordAutosaveEnabled = false; });
            Opcional(delegate { s.IsGeneralAutofillEnabled = false; });
            Opcional(delegate { s.IsPinchZoomEnabled = false; });
            Opcional(delegate { s.IsSwipeNavigationEnabled = false; });
            // Con el silencio elegido (o en pruebas) la página nace muda.
            if (lanzador.Ajustes.Silencio || Datos.MudoPorPruebas) {
                cw.IsMuted = true;
            }
            // La página solo puede venir del disco del programa; nada de internet.
            cw.SetVirtualHostNameToFolderMapping(Anfitrion, Recursos.CarpetaWeb, CoreWebView2HostResourceAccessKind.Deny);
            // Top-level navigation is allowed only inside the virtual origin. Any other address is
            // cancelled.
            cw.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e) {
                if (!e.Uri.StartsWith(Origen, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            // Frame navigation is cancelled for every origin, so the page cannot load iframes.
            cw.FrameNavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = true; };
            // The request is marked handled without supplying a window, so popups and new-window
            // links open nothing.
            cw.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            // Every permission request is denied without a prompt.
            cw.PermissionRequested += delegate(object o, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            Opcional(delegate { cw.DownloadStarting += delegate(object o, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; }; });
            cw.WebMessageReceived += Mensaje;
            // El proceso de la web puede morir; se recarga la página o se vuelve a la sencilla.
            cw.ProcessFailed += delegate(object o, CoreWebView2ProcessFailedEventArgs e) {
                Registro.Escribir("WebView2 falló: " + e.ProcessFailedKind);
                // A dead or hung renderer is recovered by reloading. paginaLista drops to false,
                // so saved messages are held until the reloaded page sends "listo" and gets the
                // replay. Other failure kinds besides the two shown are only logged.
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) {
                    paginaLista = false;
                    try { cw.Reload(); } catch { this.PasarASencilla("la página dejó de responder"); }
                } else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) {
                    this.PasarASencilla("el componente de Microsoft se cerró");
                }
            };
            cw.Navigate("https://" + Anfitrion + "/index.html");
        } catch (Exception ex) {
            Registro.Escribir("No se pudo abrir la página del launcher: " + ex);
            this.PasarASencilla(ex.Message);
        }
    }

    // Salida segura: la ventana ya funcionando no se deja tirada; se vuelve a la vista sencilla.
    private void PasarASencilla(string motivo) {
        // cambiando stays true afterwards, so the switch happens once. A disposed window or a
        // missing Contexto skips it.
        if (this.cambiando || this.IsDisposed || this.contexto == null) return;
        this.cambiando = true;
        // BeginInvoke posts the switch to run after the current handler has returned.
        this.BeginInvoke((Action)delegate { contexto.CambiarASencilla(motivo); });
    }

    /// <summary>
    /// This is async void because "jugar" awaits a script. Other messages may arrive and be handled
    /// while that await is pending.
    /// </summary>
    private async void Mensaje(object o, CoreWebView2WebMessageReceivedEventArgs e) {
        if (!e.Source.StartsWith(Origen, StringComparison.OrdinalIgnoreCase)) return;
        string mensaje; try { mensaje = e.TryGetWebMessageAsString(); } catch { return; }
        // Los mensajes de la página son cortos; lo demás se descarta.
        if (mensaje == null || mensaje.Length > 200) return;
        // The message is split at the first colon. "limite:3" gives order "limite" and data "3";
        // "a:b:c" gives "a" and "b:c"; "listo" with no colon gives null data. Orders not listed in
        // the switch are ignored.
        int dos = mensaje.IndexOf(':');
        string orden = dos < 0 ? mensaje : mensaje.Substring(0, dos);
        string dato = dos < 0 ? null : mensaje.Substring(dos + 1);
        switch (orden) {
            case "clave": lanzador.ProbarClave(dato); break;
            case "instalar": lanzador.Instalar(lanzador.Ahora.Carpeta); break;
            case "elegir-carpeta": lanzador.ElegirCarpetaInstalacion(); break;
            case "cambiar-carpeta": lanzador.CambiarCarpeta(null); break;
            case "borrar-anterior": lanzador.BorrarAnterior(); break;
            case "actualizar": lanzador.Actualizar(false); break;
            case "reparar": lanzador.Actualizar(true); break;
            case "pausa": lanzador.Pausar(); break;
            case "seguir": lanzador.Seguir(); break;
            case "abrir-carpeta": lanzador.AbrirCarpeta(); break;
            case "registros": lanzador.AbrirRegistros(); break;
            case "minimizar": WindowState = FormWindowState.Minimized; break;
            case "cerrar": Close(); break;
            // This is the usual Win32 way to let the page drag a borderless window: mouse capture
            // is released and a message is sent so Windows carries out the move.
            case "arrastrar": ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); break;
            case "idioma": lanzador.CambiarIdioma(dato); break;
            case "video": lanzador.CambiarVideo(dato == "1"); break;
            // Any data other than "1" turns silence off. Unmuting also repeats the Windows-level
            // unmute for 15 seconds, and test mode keeps the page muted regardless.
            case "silencio": lanzador.CambiarSilencio(dato == "1"); if (web.CoreWebView2 != null) web.CoreWebView2.IsMuted = dato == "1" || Datos.MudoPorPruebas; if (dato != "1") ReforzarSonido(15); break;
            case "regiones": lanzador.CambiarRegiones(dato); break;
            case "limite":
                // A non-numeric value changes nothing, but the settings are still sent back so the
                // page's controls return to the stored values. The cases below follow the same
                // pattern.
                if (int.TryParse(dato, out int limite)) lanzador.CambiarLimite(limite);
                EnviarAjustes();
                break;
            case "res":
                lanzador.CambiarResolucion(dato);
                EnviarAjustes();
                break;
            case "modo":
                lanzador.CambiarModo(dato);
                EnviarAjustes();
                break;
            case "aljugar":
                lanzador.CambiarAlJugar(dato);
                EnviarAjustes();
                break;
            case "calidad":
                if (int.TryParse(dato, out int calidad)) lanzador.CambiarCalidad(calidad);
                EnviarAjustes();
                break;
            case "listo":
                // La página avisa cuando ya puede oír los mensajes: se vuelve a mandar todo lo mandado hasta ese momento.
                paginaLista = true;
                ReforzarSonido(40);
                // Replays the latest saved message of each type in first-saved order. Nothing is
                // removed, so a reload followed by another "listo" replays again.
                foreach (string tipo in this.orden) Publicar(ultimos[tipo]);
                // Runs on every "listo", including after a renderer reload.
                lanzador.Arrancar();
                // A page that loads while the window is hidden or minimized, or while the game is
                // running, is told at once to pause.
                if (!Visible || WindowState == FormWindowState.Minimized || lanzador.EnJuego) Publicar(Json.Objeto("tipo", "pausa"));
                if (PaginaLista != null) PaginaLista();
                break;
            case "jugar":
                // Vuelve a pulsar durante el apagado/abrir-ventana que ya corre: se ignora el clic de más.
                if (this.lanzando) return;
                {
                    // El vídeo del lanzador se apaga ANTES de abrir el juego; si no, se queda sonando en segundo plano.
                    this.lanzando = true;
                    try {
                        // The page is muted and every video and audio element paused before the
                        // game starts. A failure here is logged and the game is started anyway.
                        web.CoreWebView2.IsMuted = true;
                        await web.CoreWebView2.ExecuteScriptAsync("document.querySelectorAll('video,audio').forEach(function(e){try{e.muted=true;e.pause();}catch(x){}});");
                    } catch (Exception ex) {
                        Registro.Escribir("No se pudo pausar el vídeo antes de JUGAR (se abre el juego igualmente): " + ex);
                    }
                    // An OutOfMemoryException gets one retry after a full garbage collection. Any
                    // other exception, or a second failure, is only logged.
                    try {
                        if (!this.IsDisposed && !this.Disposing) lanzador.Jugar();
                    } catch (OutOfMemoryException ex) {
                        // Con poca memoria libre se libera y se vuelve a intentar una vez.
                        Registro.Escribir("JUGAR sin memoria (se libera y se reintenta una vez): " + ex);
                        GC.Collect(); GC.WaitForPendingFinalizers();
                        try { if (!this.IsDisposed && !this.Disposing) lanzador.Jugar(); }
                        catch (Exception ex2) { Registro.Escribir("No se pudo preparar JUGAR (2.º intento): " + ex2); }
                    } catch (Exception ex) {
                        Registro.Escribir("No se pudo preparar JUGAR: " + ex);
                    } finally {
                        // Always runs, so a failed start never leaves lanzando stuck. Sound and
                        // "sigue" come back only if the window is still visible, not minimized and
                        // not in game, that is, when Jugar did not hide it.
                        this.lanzando = false;
                        // Si JUGAR no dejó el lanzador escondido, se restauran su sonido y los latidos
                        if (!this.IsDisposed && !this.Disposing && this.Visible
                            && this.WindowState != FormWindowState.Minimized && !lanzador.EnJuego) {
                            web.CoreWebView2.IsMuted = lanzador.Ajustes.Silencio || Datos.MudoPorPruebas;
                            Publicar(Json.Objeto("tipo", "sigue"));
                            ReforzarSonido(15);
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Invariant culture keeps the text of the numbers independent of the user's regional settings.
    /// </summary>
    private static IEnumerable<string> ListaLimites() { return WelneLor.Ajustes.Limites.Select(l => l.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

    /// <summary>
    /// Rebuilds the whole settings message from the Lanzador's current values, including the
    /// resolution list.
    /// </summary>
    private void EnviarAjustes() { this.Ajustes(lanzador.Ajustes, lanzador.VersionLanzador, Resolucion.Lista()); }

    /// <summary>
    /// Sends at once without saving. It does nothing before WebView2 is ready, and errors are
    /// logged instead of thrown.
    /// </summary>
    public void Publicar(string json) {
        try {
            if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json);
        } catch (Exception e) { Registro.Escribir("No se pudo avisar a la página: " + e.Message); }
    }

    /// <summary>
    /// With guardar, the message is recorded as the latest of its type even before the page is
    /// ready. Without it, a message sent before "listo" is lost.
    /// </summary>
    private void Enviar(string tipo, string json, bool guardar) {
        if (guardar) {
            if (!ultimos.ContainsKey(tipo)) orden.Add(tipo);
            ultimos[tipo] = json;
        }
        if (paginaLista) Publicar(json);
    }

    // Minimizada, oculta o jugando, la página calla y se pausa.
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (this.paginaLista && this.web.CoreWebView2 != null) {
            // Hidden or in game counts the same as minimized. The page is muted in any of those
            // states or when silence is chosen; otherwise sound gets a 10-second Windows unmute.
            // This runs only after "listo".
            bool minimizada = this.WindowState == FormWindowState.Minimized || !this.Visible || this.lanzador.EnJuego;
            this.web.CoreWebView2.IsMuted = minimizada || this.lanzador.Ajustes.Silencio || Datos.MudoPorPruebas;
            this.Publicar(Json.Objeto("tipo", minimizada ? "pausa" : "sigue"));
            if (!minimizada) this.ReforzarSonido(10);
        }
    }

    /// <summary>
    /// Lanzador.Pausar runs before the base close handling, so it runs even if the close is later
    /// cancelled.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { lanzador.Pausar(); base.OnFormClosing(e); }
    /// <summary>
    /// Saved, so the latest settings are replayed on "listo". preguntaidioma is true only when no
    /// language was chosen and Lanzador.Auto is false.
    /// </summary>
    public void Ajustes(Ajustes a, string versionLanzador, List<Resolucion> resoluciones) {
        Enviar("ajustes", Json.Objeto("tipo", "ajustes", "idioma", a.Idioma, "preguntaidioma", !a.IdiomaElegido && !lanzador.Auto, "video", a.Video, "silencio", a.Silencio,
            "ancho", a.Ancho, "alto", a.Alto, "modo", a.Modo, "aljugar", a.AlJugar, "calidad", a.Calidad,
            "lanzador", versionLanzador, "resoluciones", Json.Lista(resoluciones.Select(r => Json.Texto(r.ToString()))), "canal", Canales.Actual.Id, "limite", a.LimiteJuego, "limites", Json.Lista(ListaLimites())), true);
    }
    /// <summary>
    /// A null region list is sent as an empty array. Velocidad is cast to long before
    /// serialization.
    /// </summary>
    public void Situacion(Situacion s) {
        Enviar("situacion", Json.Objeto("tipo", "situacion", "modo", s.Modo, "fase", s.Fase, "hecho", s.Hecho, "total", s.Total, "velocidad", (long)s.Velocidad,
            "internet", s.Internet, "disco", s.Disco, "parte", s.Parte, "parteEn", s.ParteEn, "version", s.Version, "error", s.Error, "detalle", s.ErrorDetalle,
            "jugar", s.PuedeJugar, "carpeta", s.Carpeta, "libre", s.Libre, "necesita", s.Necesita,
            "primera", s.Primera, "anterior", s.Anterior, "previa", s.Previa, "segundo", s.Segundo,
            "regionActual", s.RegionActual, "regionActualEn", s.RegionActualEn, "regionN", s.RegionN, "regionDe", s.RegionDe, "reintento", s.Reintento,
            "regiones", Json.Lista((s.Regiones ?? new List<InfoRegion>()).Select(r => Json.Objeto(
                "id", r.Id, "nombre", r.Nombre, "en", r.En, "tamano", r.Tamano,
                "obligatoria", r.Obligatoria, "activa", r.Activa, "instalada", r.Instalada, "descargando", r.Descargando)))), true);
    }
    public void Servidor(string estado, string nombre, int ms, int jugadores) {
        Enviar("servidor", Json.Objeto("tipo", "servidor", "estado", estado, "nombre", nombre, "ms", ms, "jugadores", jugadores), true);
    }
    public void Noticias(List<Noticia> lista) {
        Enviar("noticias", Json.Objeto("tipo", "noticias", "lista", Json.Lista(lista.Select(n => Json.Objeto("fecha", n.fecha, "es", n.es, "en", n.en)))), true);
    }
    public void Aviso(string clave, string detalle) { Enviar("aviso", Json.Objeto("tipo", "aviso", "clave", clave, "detalle", detalle), false); }
    /// <summary>
    /// A successful key result is saved for replay and an error result is not. Aviso is never
    /// saved, so a notice raised before "listo" is dropped.
    /// </summary>
    public void Clave(bool guardada, string error, string detalle) { Enviar("clave", Json.Objeto("tipo", "clave", "guardada", guardada, "error", error, "detalle", detalle), error == null); }

    public void Ocultar(bool ocultar) {
        if (ocultar) {
            // Jugando el lanzador no se oye; vuelve al cerrar el juego
            if (web.CoreWebView2 != null) web.CoreWebView2.IsMuted = true;
            Publicar(Json.Objeto("tipo", "pausa"));
            GuardiaDeJuego(true);
            // The window is minimized only when AlJugar is "minimizar" and it is on screen;
            // otherwise it is hidden.
            if (lanzador.Ajustes.AlJugar == "minimizar" && !FueraDePantalla) WindowState = FormWindowState.Minimized;
            else Hide();
        } else {
            // The guard stops first, so its next tick cannot mute the page again once it is shown.
            GuardiaDeJuego(false);
            Show(); 
            Traer(); if (web.CoreWebView2 != null) web.CoreWebView2.IsMuted = lanzador.Ajustes.Silencio || Datos.MudoPorPruebas;
            Publicar(Json.Objeto("tipo", "sigue", "sonido", "espera"));
        }
    }

    // Mientras el juego siga abierto, la página sigue callada y en pausa.
    private void GuardiaDeJuego(bool activar) {
        // The 2-second timer mutes and pauses the page again on each tick while lanzador.EnJuego
        // is true, which undoes anything that unmuted it in the meantime. Ticks outside the game
        // do nothing, and the timer stops itself once the form is disposed.
        if (this.IsDisposed) return;
        if (guardiaJuego == null) {
            guardiaJuego = new System.Windows.Forms.Timer { Interval = 2000 };
            guardiaJuego.Tick += delegate {
                if (this.IsDisposed || this.Disposing) { guardiaJuego.Stop(); return; }
                if (!lanzador.EnJuego) return;
                try {
                    if (this.web.CoreWebView2 != null) {
                        this.web.CoreWebView2.IsMuted = true;
                        this.Publicar(Json.Objeto("tipo", "pausa"));
                    }
                } catch {}
            };
        }
        if (activar) guardiaJuego.Start(); else guardiaJuego.Stop();
    }

    public void Cerrar() { Close(); }
    /// <summary>
    /// Shows and restores the window. Off screen, it is not activated, so focus stays where it was.
    /// </summary>
    public void Traer() {
        if (this.IsDisposed) return;
        if (!this.Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (FueraDePantalla) return;  // fuera de la pantalla no se roba el foco
        Activate(); BringToFront();   // realmente activar: no solo mostrar tras la ventana a la que se volvió
    }
    // Ejecuta en el hilo de la ventana; con la ventana cerrándose no se hace nada.
    public void EnInterfaz(Action a) {
        // Off the UI thread, the action is queued with BeginInvoke and not waited on. If the
        // handle goes away between the check and the call, the exception is swallowed and the
        // action is dropped.
        if (this.IsDisposed || this.Disposing) return;
        try { if (this.InvokeRequired) this.BeginInvoke(a); else a(); }
        catch (ObjectDisposedException) {}
        catch (InvalidOperationException) {}
    }
    /// <summary>
    /// Returns null when the dialog is cancelled.
    /// </summary>
    public string ElegirCarpeta(string actual) {
        using (FolderBrowserDialog carpeta = new FolderBrowserDialog()) {
            carpeta.Description = lanzador.Ajustes.Idioma == "en" ? "Folder for the game (it needs space for the whole client)" : "Carpeta para el juego (necesita sitio para el cliente entero)";
            carpeta.ShowNewFolderButton = true;
            // If the current path is not an existing folder, the dialog starts at its parent. An
            // invalid path just leaves the dialog at its default.
            try { if (!String.IsNullOrEmpty(actual)) carpeta.SelectedPath = Directory.Exists(actual) ? actual : Path.GetDirectoryName(actual); } catch {}
            return carpeta.ShowDialog(this) == DialogResult.OK ? carpeta.SelectedPath : null;
        }
    }
}
}
