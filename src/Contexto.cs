using System;
using System.Windows.Forms;

namespace WelneLor {
// Elige la ventana, la conecta con el lanzador y termina el programa cuando se cierra.
internal sealed class Contexto : ApplicationContext {
    private readonly Lanzador lanzador;
    private readonly Bandeja bandeja;
    private Form ventana;
    private Timer esperaPagina;
    // Segundos que se espera el «listo» de la página antes de pasar a la ventana sencilla.
    private const int EsperaPaginaSeg = 30;

    public Form Ventana { get { return ventana; } }

    public Contexto(Lanzador lanzador) {
        this.lanzador = lanzador;
        Form v;
        if (!Canales.Actual.EsBeta) {
            v = new VentanaSencilla(lanzador, false);
        } else {
            string version = null;
            try { version = ComponenteWeb.Version(); }
            catch (Exception e) { Registro.Escribir("WebView2 no disponible: " + e.Message); }
            v = string.IsNullOrEmpty(version) ? new VentanaSencilla(lanzador, true) : CrearWeb();
        }
        bandeja = new Bandeja(lanzador, delegate { return ventana as IVista; });
        lanzador.Bandeja = bandeja;
        Poner(v);
    }

    private Form CrearWeb() {
        var w = new VentanaWeb(lanzador, this);
        w.PaginaLista += delegate { if (esperaPagina != null) esperaPagina.Stop(); };
        esperaPagina = new Timer { Interval = EsperaPaginaSeg * 1000 };
        esperaPagina.Tick += delegate {
            esperaPagina.Stop();
            if (ventana == w) CambiarASencilla("la página no dijo «listo» en " + EsperaPaginaSeg + " s");
        };
        w.Shown += delegate { esperaPagina.Start(); };
        return w;
    }

    private void Poner(Form v) {
        ventana = v;
        MainForm = v;
        lanzador.Conectar((IVista)v);
        v.FormClosed += Cerrada;
    }

    private void Cerrada(object o, FormClosedEventArgs e) {
        if (o != ventana) return;
        lanzador.Parar();
        bandeja.Dispose();
        ExitThread();
    }

    // Salida segura de la ventana web: la sencilla ocupa su sitio sin cerrar el programa.
    public void CambiarASencilla(string motivo) {
        Registro.Escribir("Se pasa a la ventana sencilla: " + motivo);
        Form vieja = ventana;
        var nueva = new VentanaSencilla(lanzador, true);
        Poner(nueva);
        nueva.Show();
        // Dispose y no Close: el cierre de la ventana web pausaría las descargas.
        vieja.Dispose();
    }
}
}
