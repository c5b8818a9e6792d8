/*
 * Keeps the launcher's notification-area icon. The icon starts hidden and Mostrar toggles it.
 * Actualizar rewrites its tooltip with the download progress in "segundo" mode, and Globo pops
 * short balloon notices in the chosen language. A click tells the launcher it is shown again,
 * hides the icon, and raises whatever view the vista delegate returns at that moment, so a window
 * swapped in later is still the one brought forward.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelneLor
{
    /// <summary>
    /// The tray icon shown while the launcher hides for play with downloads going on; a click
    /// brings the launcher back.
    /// </summary>
    internal sealed class Bandeja : IDisposable
    {
        private readonly NotifyIcon icono;
        private readonly Lanzador lanzador;
        private readonly Func<IVista> vista;

        public Bandeja(Lanzador lanzador, Func<IVista> vista)
        {
            this.lanzador = lanzador;
            this.vista = vista;
            Icon i;
            // Falls back to the stock application icon when the exe's own icon cannot be
            // extracted.
            try { i = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { i = SystemIcons.Application; }
            icono = new NotifyIcon { Icon = i, Text = "L2 Gardavex Returns", Visible = false };
            icono.Click += delegate
            {
                lanzador.Mostrado();
                Mostrar(false);
                IVista v = vista();
                if (v != null) v.Traer();
            };
        }

        private string T(string es, string en) { return lanzador.Ajustes.Idioma == "en" ? en : es; }

        public void Mostrar(bool si) { icono.Visible = si; }

        public void Actualizar(Situacion s)
        {
            string texto = "L2 Gardavex Returns";
            // Total > 0 keeps the division off a zero total; Hecho 250 of Total 1000 gives "L2
            // Gardavex Returns · <region> 25 %".
            if (s.Modo == "segundo" && s.Total > 0)
                texto += " · " + (s.RegionActual != null ? T(s.RegionActual, s.RegionActualEn) + " " : "")
                    + (s.Hecho * 100 / s.Total) + " %";
            // Windows no admite más de 63 caracteres.
            icono.Text = texto.Length > 63 ? texto.Substring(0, 63) : texto;
        }

        public void Globo(string clave, string detalle)
        {
            string texto = clave == "region_lista" ? T("Ya está bajada: ", "Downloaded: ") + detalle
                : clave == "version_nueva" ? T("Versión nueva ", "New version ") + detalle + T(": se instala al cerrar el juego.", ": it installs when the game closes.")
                : detalle;
            icono.ShowBalloonTip(5000, "L2 Gardavex Returns", texto, ToolTipIcon.Info);
        }

        public void Dispose() { icono.Dispose(); }
    }
}
