/*
 * Builds a fixed-size WinForms window that implements IVista for a Lanzador. The constructor
 * places labels, a progress bar, buttons, drop-down lists and a tester user/key row at absolute
 * positions, and wires each control to a Lanzador call. The Lanzador then pushes state back
 * through the public methods. Ajustes refills the lists, Situacion rewrites the status text and
 * decides which buttons are enabled, and Servidor, Aviso and Clave update their own labels. The
 * most recent Situacion is kept in a field so button clicks can pick an action from it. Every
 * visible string goes through T, so the language always follows the Lanzador's current settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelneLor {
    // El modo Lab del launcher: todo dentro de la propia ventana, cabe entera, cero scroll.
    internal sealed class VentanaSencilla : Form, IVista {
        /// <summary>
        /// Palette shared by the helper factories. Oro marks highlights and the main button, Texto
        /// is normal text, Suave is secondary info, and Malo is used for errors and warnings such
        /// as missing disk space or a failed update.
        /// </summary>
        private static readonly Color Oro = Color.FromArgb(232, 194, 122);
        private static readonly Color Texto = Color.FromArgb(243, 233, 216);
        private static readonly Color Suave = Color.FromArgb(201, 184, 156);
        private static readonly Color Malo = Color.FromArgb(243, 160, 122);

        /// <summary>
        /// Owner of all behaviour. This window only forwards clicks to it and renders what it
        /// reports back.
        /// </summary>
        private readonly Lanzador lanzador;
        private readonly Label estado;
        private readonly Label version;
        private readonly Label servidor;
        private readonly Label carpeta;
        private readonly Label sello;
        private readonly BarraOro barra;
        private readonly Button principal;
        private readonly Button pausa;
        private readonly Button buscar;
        private readonly Button reparar;
        private readonly Button cambiar;
        private readonly ComboBox resolucion;
        private readonly ComboBox modo;
        private readonly ComboBox calidad;
        private readonly ComboBox idioma;
        private readonly TextBox claveCaja;
        private readonly TextBox usuarioCaja;
        private readonly Button claveBoton;
        private readonly Label claveTexto;
        private readonly Image logo;
        /// <summary>
        /// Last state received by Situacion. The main, pause and folder buttons read it to decide
        /// what to do. It is null until the first Situacion arrives, so before that the main button
        /// does nothing and the pause button falls back to Pausar.
        /// </summary>
        private Situacion ultima;
        /// <summary>
        /// Set while Ajustes fills the lists programmatically. The SelectedIndexChanged handlers
        /// check it so those selections are not sent back to the Lanzador as user changes.
        /// </summary>
        private bool cargandoAjustes;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        private string Idioma { get { return lanzador.Ajustes.Idioma; } }
        /// <summary>
        /// Returns the English text only when the setting is exactly "en". Any other value,
        /// including null, gives the Spanish text.
        /// </summary>
        private string T(string es, string en) { return Idioma == "en" ? en : es; }

        public VentanaSencilla(Lanzador lanzador, bool faltaComponente) {
            this.lanzador = lanzador;
            // The title depends on the channel and on the language read at construction. It is not
            // refreshed later when the language changes.
            Text = "L2 Gardavex Returns · " + (Canales.Actual.EsBeta ? "Beta" : T("Laboratorio", "Lab"));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            BackColor = Color.FromArgb(13, 10, 8);
            ForeColor = Texto;
            Font = new Font("Segoe UI", 10f);
            // Extra 50 pixels of height when the component is missing, to fit the notice and
            // install button placed at y 556–606.
            ClientSize = new Size(780, faltaComponente ? 650 : 600);
            // A missing or unreadable executable icon is ignored and the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Fuera de la pantalla visible (coordenadas negativas) y sin botón en la barra de tareas.
            if (Datos.FueraDePantalla) {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-6000, -6000);
                ShowInTaskbar = false;
            }

            try {
                // The file image is copied into a new Bitmap and the original is disposed at once.
                // This way the window does not keep the file open. The copy is owned by this form
                // and released in Dispose.
                using (var i = Image.FromFile(Path.Combine(Recursos.CarpetaWeb, "comun", "logo.png"))) logo = new Bitmap(i);
                var caja = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(190, 10, 400, 206) };
                Controls.Add(caja);
            } catch (Exception e) { Registro.Escribir("Logo no disponible: " + e.Message); }

            sello = Etiqueta(new Rectangle(30, 218, 720, 22), Oro, 10f, FontStyle.Bold);
            sello.TextAlign = ContentAlignment.MiddleCenter;
            estado = Etiqueta(new Rectangle(30, 250, 720, 44), Texto, 11f, FontStyle.Regular);
            barra = new BarraOro { Bounds = new Rectangle(30, 298, 720, 8) };
            Controls.Add(barra);
            version = Etiqueta(new Rectangle(30, 312, 360, 22), Suave, 9f, FontStyle.Regular);
            servidor = Etiqueta(new Rectangle(390, 312, 360, 22), Suave, 9f, FontStyle.Regular);
            servidor.TextAlign = ContentAlignment.TopRight;
            carpeta = Etiqueta(new Rectangle(30, 340, 560, 22), Suave, 9f, FontStyle.Regular);

            principal = new Button { Bounds = new Rectangle(530, 372, 220, 60), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 },
                BackColor = Oro, ForeColor = Color.FromArgb(27, 13, 3), Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                Cursor = Cursors.Hand, Enabled = false };
            // The main button's action depends on the last state. "instalar" installs into the
            // reported folder. "pausa" resumes only when the game cannot be played yet. "error"
            // retries a normal update. Every other mode, including "pausa" with PuedeJugar,
            // launches the game.
            principal.Click += delegate {
                var s = ultima; if (s == null) return;
                if (s.Modo == "instalar") lanzador.Instalar(s.Carpeta);
                else if (s.Modo == "pausa" && !s.PuedeJugar) lanzador.Seguir();
                else if (s.Modo == "error") lanzador.Actualizar(false);
                else lanzador.Jugar();
            };
            Controls.Add(principal);
            // One button toggles: in "pausa" it resumes, in any other state (or with no state yet)
            // it pauses. Situacion keeps its label and enabled state in step with this.
            pausa = Boton(new Rectangle(30, 372, 150, 30), delegate {
                if (ultima != null && ultima.Modo == "pausa") lanzador.Seguir(); else lanzador.Pausar();
            });
            // Before installation the folder choice goes through the installation picker.
            // Afterwards CambiarCarpeta is called with null, leaving the choice of folder to the
            // Lanzador.
            cambiar = Boton(new Rectangle(190, 372, 150, 30), delegate {
                if (ultima != null && ultima.Modo == "instalar") lanzador.ElegirCarpetaInstalacion(); else lanzador.CambiarCarpeta(null);
            });
            buscar = Boton(new Rectangle(30, 408, 150, 30), delegate { lanzador.Actualizar(false); });
            // Same call as the check button but with true, which the Lanzador treats as a repair;
            // Aviso later shows "reparado" in normal colour.
            reparar = Boton(new Rectangle(190, 408, 150, 30), delegate { lanzador.Actualizar(true); });

            resolucion = Lista(new Rectangle(30, 456, 160, 28));
            modo = Lista(new Rectangle(200, 456, 160, 28));
            calidad = Lista(new Rectangle(370, 456, 160, 28));
            idioma = Lista(new Rectangle(540, 456, 160, 28));
            // Index 1 is English and anything else Spanish, matching the fixed order Ajustes puts
            // in this list. After saving the language, Arrancar is called again so the Lanzador
            // can rebuild the texts.
            idioma.SelectedIndexChanged += delegate {
                if (cargandoAjustes) return;
                lanzador.CambiarIdioma(idioma.SelectedIndex == 1 ? "en" : "es");
                lanzador.Arrancar();
            };
            // Sends the resolution as its display string, the same ToString form Ajustes uses to
            // fill and select the list.
            resolucion.SelectedIndexChanged += delegate { if (!cargandoAjustes && resolucion.SelectedItem != null) lanzador.CambiarResolucion(resolucion.SelectedItem.ToString()); };
            modo.SelectedIndexChanged += delegate { if (!cargandoAjustes) lanzador.CambiarModo(modo.SelectedIndex == 1 ? "completa" : "ventana"); };
            // Quality is stored as the list index 0–3, the same number Ajustes puts back into
            // SelectedIndex.
            calidad.SelectedIndexChanged += delegate { if (!cargandoAjustes) lanzador.CambiarCalidad(calidad.SelectedIndex); };

            claveTexto = Etiqueta(new Rectangle(30, 500, 540, 22), Oro, 9f, FontStyle.Bold);
            usuarioCaja = new TextBox { Bounds = new Rectangle(30, 524, 150, 28), BackColor = Color.FromArgb(24, 19, 15), ForeColor = Texto, BorderStyle = BorderStyle.FixedSingle, MaxLength = 64 };
            Controls.Add(usuarioCaja);
            claveCaja = new TextBox { Bounds = new Rectangle(190, 524, 220, 28), UseSystemPasswordChar = true, BackColor = Color.FromArgb(24, 19, 15), ForeColor = Texto, BorderStyle = BorderStyle.FixedSingle, MaxLength = 120 };
            Controls.Add(claveCaja);
            // The text boxes need a native handle before a message can be sent to them, so the
            // hint texts are set once the form's handle exists.
            HandleCreated += delegate { Pista(usuarioCaja, T("Usuario", "User")); Pista(claveCaja, T("Clave", "Key")); };
            claveBoton = Boton(new Rectangle(420, 523, 150, 30), delegate {
                // Validation happens before anything is sent. The user must be non-empty with no
                // colon or whitespace, and the trimmed key needs at least 8 characters. Because
                // the user cannot contain ':', the first colon in "user:key" always separates the
                // two parts.
                string u = usuarioCaja.Text.Trim(), c = claveCaja.Text.Trim();
                if (u.Length == 0 || u.IndexOf(':') >= 0 || u.Any(char.IsWhiteSpace)) { claveTexto.Text = T("Escribe tu usuario (sin espacios ni «:»).", "Type your user (no spaces or «:»)."); return; }
                if (c.Length < 8) { claveTexto.Text = T("La clave es demasiado corta.", "The key is too short."); return; }
                // The key box is cleared before the check starts, so the typed key does not stay
                // in the window. The result comes back later through Clave.
                claveCaja.Text = "";
                claveTexto.Text = T("Comprobando la clave…", "Checking the key…");
                lanzador.ProbarClave(u + ":" + c);
            });
            // Pressing Enter anywhere in the form triggers the save-key button.
            AcceptButton = claveBoton;
            // The key row starts hidden. Situacion shows it when the mode is "clave" or the error
            // is "clave_mala", and Clave shows or hides it after a check.
            MostrarClave(false);

            if (faltaComponente) {
                var aviso = Etiqueta(new Rectangle(30, 556, 480, 50), Suave, 9f, FontStyle.Regular);
                aviso.Text = T("Para ver el launcher completo hace falta un componente gratuito de Microsoft (WebView2).",
                               "The full launcher needs a free Microsoft component (WebView2).");
                // Opens the component download in the default browser through the shell. If this
                // fails it is only logged, and the window keeps working.
                var boton = Boton(new Rectangle(520, 560, 230, 32), delegate {
                    try { Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true }); }
                    catch (Exception e) { Registro.Escribir("No se pudo abrir la descarga de WebView2: " + e.Message); }
                });
                boton.Text = T("Instalar el componente", "Install the component");
                boton.ForeColor = Oro;
            }
            // On first show the language dialog appears only if no language was chosen yet, the
            // launcher is not in auto mode and the window is on screen. Arrancar runs after the
            // dialog closes, so the first state already uses the chosen language.
            Shown += delegate {
                if (!lanzador.Ajustes.IdiomaElegido && !lanzador.Auto && !Datos.FueraDePantalla)
                    using (var dlg = new DialogoIdioma(lanzador.Ajustes.Idioma)) { dlg.ShowDialog(this); lanzador.CambiarIdioma(dlg.Elegido); }
                lanzador.Arrancar();
            };
        }

        private static void Pista(TextBox caja, string texto) {
            // Any failure sending the native message is ignored, leaving the box without its hint.
            try { SendMessage(caja.Handle, 0x1501, new IntPtr(1), texto); } catch { }
        }

        private void MostrarClave(bool si) {
            // The four key-row controls are always shown or hidden together.
            claveTexto.Visible = usuarioCaja.Visible = claveCaja.Visible = claveBoton.Visible = si;
            claveBoton.Text = T("Guardar clave", "Save key");
            // The default prompt is written only when the label is empty, so an error message
            // already shown is not overwritten when the row is displayed again.
            if (si && string.IsNullOrEmpty(claveTexto.Text)) claveTexto.Text = T("Usuario y clave de probador (los del navegador)", "Tester user and key (same as the browser)");
        }

        public void Clave(bool guardada, string error, string detalle) {
            // On success the label is cleared first. If the key row is later shown again,
            // MostrarClave then puts the default prompt back. A saved key hides the row and shows
            // the "clave_ok" notice, while an unsaved result without error keeps the row open.
            if (error == null) { claveTexto.Text = ""; MostrarClave(!guardada); if (guardada) Aviso("clave_ok", null); return; }
            MostrarClave(true);
            // "clave_mala" gets its own message. Any other error shows the detail text, or the
            // error code when the detail is null.
            claveTexto.Text = error == "clave_mala" ? T("Clave de probador no válida.", "Tester key not valid.") : T("No se pudo comprobar la clave: ", "Could not check the key: ") + (detalle ?? error);
        }

        // Fuera de pantalla no tiene que robar el foco al escritorio.
        protected override bool ShowWithoutActivation { get { return Datos.FueraDePantalla; } }

        /// <summary>
        /// Factory for labels: it sets a transparent background and a Segoe UI font of the given
        /// size, and adds the label to the form.
        /// </summary>
        private Label Etiqueta(Rectangle r, Color color, float tam, FontStyle estilo) {
            var l = new Label { Bounds = r, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Segoe UI", tam, estilo) };
            Controls.Add(l);
            return l;
        }
        /// <summary>
        /// Factory for the secondary buttons. The given action runs on every click; the caller
        /// still sets the text, except for fixed texts set later in Ajustes and Situacion.
        /// </summary>
        private Button Boton(Rectangle r, Action accion) {
            var b = new Button { Bounds = r, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(110, 92, 60) },
                BackColor = Color.FromArgb(24, 19, 15), ForeColor = Texto, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand };
            b.Click += delegate { accion(); };
            Controls.Add(b);
            return b;
        }
        /// <summary>
        /// DropDownList style keeps the lists read-only, so SelectedIndex always points at an item
        /// the code added.
        /// </summary>
        private ComboBox Lista(Rectangle r) {
            var c = new ComboBox { Bounds = r, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(24, 19, 15), ForeColor = Texto };
            Controls.Add(c);
            return c;
        }

        protected override void Dispose(bool disposing) {
            // Only the logo copy is disposed here; the controls are disposed by the base class
            // through the Controls collection.
            if (disposing && logo != null) logo.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds every list from scratch with cargandoAjustes raised, so the handlers ignore
        /// these selections. The quality list has four items, so a.Calidad must be between 0 and 3
        /// or setting SelectedIndex throws. In that case the flag also stays raised.
        /// </summary>
        public void Ajustes(Ajustes a, string versionLanzador, List<Resolucion> resoluciones) {
            cargandoAjustes = true;
            sello.Text = (Canales.Actual.EsBeta ? T("BETA · cliente Unreal Engine 5 · launcher ", "BETA · Unreal Engine 5 client · launcher ") : T("LABORATORIO · cliente Unreal Engine 5 · launcher ", "LAB · Unreal Engine 5 client · launcher ")) + versionLanzador;
            buscar.Text = T("Buscar actualizaciones", "Check for updates");
            reparar.Text = T("Reparar archivos", "Repair files");
            resolucion.Items.Clear();
            foreach (var r in resoluciones) resolucion.Items.Add(r.ToString());
            // Selection works by comparing strings. It only matches if the saved width and height
            // format the same way as one of the listed resolutions.
            resolucion.SelectedItem = new Resolucion(a.Ancho, a.Alto).ToString();
            modo.Items.Clear(); modo.Items.Add(T("En ventana", "Windowed")); modo.Items.Add(T("Pantalla completa", "Fullscreen"));
            modo.SelectedIndex = a.Modo == "completa" ? 1 : 0;
            calidad.Items.Clear();
            foreach (var c in Idioma == "en" ? new[] { "Low", "Medium", "High", "Epic" } : new[] { "Baja", "Media", "Alta", "Épica" }) calidad.Items.Add(c);
            calidad.SelectedIndex = a.Calidad;
            idioma.Items.Clear(); idioma.Items.Add("Español"); idioma.Items.Add("English");
            idioma.SelectedIndex = a.Idioma == "en" ? 1 : 0;
            cargandoAjustes = false;
        }

        /// <summary>
        /// Integer percentage of Hecho over Total. For example, Hecho 250 and Total 1000 give 25. A
        /// Total of 0 or less gives 0 instead of dividing by zero.
        /// </summary>
        private static int Pct(Situacion s) { return s.Total > 0 ? (int)(s.Hecho * 100 / s.Total) : 0; }

        public void Situacion(Situacion s) {
            ultima = s;
            // The key row is forced visible for the key-entry mode or a rejected key. It is never
            // hidden here; only Clave hides it.
            if (s.Modo == "clave" || s.Error == "clave_mala") MostrarClave(true);
            string datos = Formato.Bytes(s.Hecho, Idioma) + T(" de ", " of ") + Formato.Bytes(s.Total, Idioma);
            estado.ForeColor = Texto;
            switch (s.Modo) {
                case "instalar": {
                    // Space is short only when both the needed size and the free space are known
                    // (free space below zero means unknown) and free space is under the need plus
                    // a 512000000-byte margin. For example, need 10,000,000,000 and free
                    // 10,300,000,000: 10.3e9 is below 10.512e9, so the warning replaces the text
                    // and INSTALL is disabled.
                    bool falta = s.Necesita > 0 && s.Libre >= 0 && s.Libre < s.Necesita + 512000000L;
                    estado.Text = T("Listo para instalar", "Ready to install") + (s.Necesita > 0 ? " · " + Formato.Bytes(s.Necesita, Idioma) : "") + (s.Libre >= 0 ? T(" · libres ", " · free ") + Formato.Bytes(s.Libre, Idioma) : "");
                    if (falta) { estado.ForeColor = Malo; estado.Text = T("Falta sitio: el juego ocupa ", "Not enough space: the game needs ") + Formato.Bytes(s.Necesita, Idioma) + T(" y hay ", " and there is only ") + Formato.Bytes(s.Libre, Idioma) + T(" libres. Libera espacio o cambia la carpeta de disco.", " free. Free some space or change the folder to another disk."); }
                    principal.Text = T("INSTALAR", "INSTALL");
                    principal.Enabled = !falta;
                    barra.Pct = 0;
                    break;
                }
                case "trabajando":
                    // Status text by phase. Download speed is shown only when above zero, and the
                    // Visual C++ download shows a percentage only when its total is known. Any
                    // phase not listed is shown as checking for updates.
                    estado.Text = s.Fase == "descargando" ? T("Descargando ", "Downloading ") + datos + (s.Velocidad > 0 ? " · " + Formato.Bytes((long)s.Velocidad, Idioma) + "/s" : "")
                                : s.Fase == "verificando" ? T("Comprobando archivos… ", "Checking files… ") + Pct(s) + " %"
                                : s.Fase == "instalando" ? T("Instalando… ", "Installing… ") + Pct(s) + " %"
                                : s.Fase == "prerrequisitos" ? T("Descargando Visual C++ (hace falta para jugar)… ", "Downloading Visual C++ (needed to play)… ") + (s.Total > 0 ? Pct(s) + " %" : "")
                                : s.Fase == "instalando_vc" ? T("Instalando Visual C++: acepta el aviso de Windows", "Installing Visual C++: accept the Windows prompt")
                                : T("Buscando actualizaciones…", "Checking for updates…");
                    principal.Text = T("JUGAR", "PLAY");
                    principal.Enabled = false;
                    barra.Pct = Pct(s);
                    break;
                case "segundo":
                    estado.Text = T("Ya puedes jugar · bajando el resto del mundo en segundo plano · ", "You can play now · downloading the rest in the background · ")
                        + (s.RegionDe > 0 ? s.RegionActual + " (" + s.RegionN + "/" + s.RegionDe + ") " : "") + Pct(s) + " %" + (s.Velocidad > 0 ? " · " + Formato.Bytes((long)s.Velocidad, Idioma) + "/s" : "");
                    principal.Text = T("JUGAR", "PLAY");
                    principal.Enabled = s.PuedeJugar;
                    barra.Pct = Pct(s);
                    break;
                case "pausa":
                    // The bar is not changed while paused, so it keeps the percentage from the
                    // last working state.
                    estado.Text = (s.PuedeJugar ? T("Descarga del resto en pausa · ", "Background download paused · ") : T("Descarga en pausa · ", "Download paused · ")) + datos;
                    principal.Text = s.PuedeJugar ? T("JUGAR", "PLAY") : T("SEGUIR", "RESUME");
                    principal.Enabled = true;
                    break;
                case "aldia":
                case "sinweb":
                    // Both modes fill the bar. PLAY is enabled only when the state says the game
                    // can run.
                    estado.Text = s.Modo == "aldia" ? T("Juego al día. Listo para jugar.", "Game up to date. Ready to play.") : T("Sin conexión con la web de descargas: se juega con la versión instalada.", "Download site unreachable: playing the installed version.");
                    principal.Text = T("JUGAR", "PLAY");
                    principal.Enabled = s.PuedeJugar;
                    barra.Pct = 100;
                    break;
                case "clave":
                    estado.Text = T("Escribe tu clave de probador para empezar.", "Type your tester key to start.");
                    principal.Text = T("INSTALAR", "INSTALL");
                    principal.Enabled = false;
                    break;
                case "reiniciando":
                    estado.Text = T("Actualizando el launcher…", "Updating the launcher…");
                    principal.Enabled = false;
                    break;
                // Any mode not listed above is treated as an error: red text, a message chosen by
                // the error code, and an always-enabled RETRY button. A click on it calls
                // Actualizar only if the mode is literally "error".
                default:
                    estado.ForeColor = Malo;
                    estado.Text = s.Error == "vcredist_cancelado" ? T("Para jugar hace falta instalar Visual C++. Pulsa Reintentar y acepta el aviso de Windows.", "Visual C++ must be installed to play. Press Retry and accept the Windows prompt.")
                                : s.Error != null && s.Error.StartsWith("vcredist") ? T("No se pudo instalar Visual C++. Instálalo desde aka.ms/vs/17/release/vc_redist.x64.exe y pulsa Reintentar. ", "Visual C++ could not be installed. Install it from aka.ms/vs/17/release/vc_redist.x64.exe and press Retry. ") + s.ErrorDetalle
                                : s.Error == "sin_sitio" ? Formato.SinSitio(s.ErrorDetalle, Idioma)
                                : T("No se pudo actualizar. ", "Could not update. ") + (s.ErrorDetalle ?? s.Error);
                    principal.Text = T("REINTENTAR", "RETRY");
                    principal.Enabled = true;
                    break;
            }
            // The pause button can be used only while something can actually be paused or resumed:
            // during pause, background download, or the download phase of a foreground update.
            pausa.Text = s.Modo == "pausa" ? T("Seguir", "Resume") : T("Pausar", "Pause");
            pausa.Enabled = s.Modo == "pausa" || s.Modo == "segundo" || (s.Modo == "trabajando" && s.Fase == "descargando");
            cambiar.Text = T("Cambiar carpeta", "Change folder");
            carpeta.Text = T("Carpeta: ", "Folder: ") + s.Carpeta;
            version.Text = string.IsNullOrEmpty(s.Version) ? "" : T("versión ", "version ") + s.Version;
        }

        public void Servidor(string e, string nombre, int ms, int jugadores) {
            // With no server name, a generic name is chosen by channel. The status code is shown
            // as online (with the player count only when not negative), offline, maintenance, or
            // checking for anything else.
            string nom = string.IsNullOrEmpty(nombre) ? (Canales.Actual.EsBeta ? T("Servidor", "Server") : T("Servidor de pruebas", "Test server")) : nombre;
            servidor.Text = nom + ": " + (e == "linea" ? T("en línea", "online") + (jugadores >= 0 ? " · " + jugadores + T(" jugadores", " players") : "") : e == "caido" ? T("sin conexión", "offline") : e == "mantenimiento" ? T("en mantenimiento", "maintenance") : T("comprobando…", "checking…"));
            servidor.ForeColor = e == "linea" ? Color.FromArgb(95, 208, 104) : e == "caido" ? Malo : Suave;
        }
        public void Noticias(List<Noticia> lista) { /* El modo sencillo no muestra noticias. */ }
        public void Aviso(string clave, string detalle) {
            // Only starting the game, a finished repair and a saved key use normal colour; every
            // other notice is shown in Malo. An unknown key is shown as the raw key, followed by
            // the detail when there is one.
            estado.ForeColor = (clave == "abriendo" || clave == "reparado" || clave == "clave_ok") ? Texto : Malo;
            estado.Text = clave == "abriendo" ? T("Abriendo el juego…", "Starting the game…")
                        : clave == "juego_abierto" ? T("El juego ya está abierto.", "The game is already running.")
                        : clave == "ocupado" ? T("Espera a que termine la actualización.", "Wait for the update to finish.")
                        : clave == "reparado" ? T("Reparación terminada.", "Repair finished.")
                        : clave == "clave_ok" ? T("Clave guardada.", "Key saved.")
                        : clave + (detalle != null ? " · " + detalle : "");
        }
        /// <summary>
        /// Showing again also goes through Traer, so a minimized window is restored, and it is
        /// activated when on screen.
        /// </summary>
        public void Ocultar(bool ocultar) { if (ocultar) Hide(); else { Show(); Traer(); } }
        public void Cerrar() { Close(); }
        /// <summary>
        /// Does nothing once disposed. In off-screen mode the window is shown and un-minimized but
        /// never activated.
        /// </summary>
        public void Traer() {
            if (IsDisposed) return;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!Datos.FueraDePantalla) Activate();
        }
        /// <summary>
        /// Runs the action on the UI thread. Calls from other threads are queued with BeginInvoke
        /// and return at once. Exceptions from the form being closed or disposed at the same moment
        /// are swallowed, so late updates are dropped.
        /// </summary>
        public void EnInterfaz(Action a) {
            if (IsDisposed || Disposing) return;
            try { if (InvokeRequired) BeginInvoke(a); else a(); }
            catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        }
        public string ElegirCarpeta(string actual) {
            using (var dlg = new FolderBrowserDialog()) {
                dlg.ShowNewFolderButton = true;
                // If the current path is not an existing folder, the dialog starts at its parent.
                // Invalid paths that make this throw are ignored and the dialog opens with no
                // start folder.
                try { if (!string.IsNullOrEmpty(actual)) dlg.SelectedPath = Directory.Exists(actual) ? actual : Path.GetDirectoryName(actual); } catch { }
                // Returns null when the user cancels, so callers must treat null as "no change".
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }
    }
}
