// Stand-in for the game client (an Unreal Engine 5 game, not rebuilt here). Published at the
// manifest's exe path, it writes the lines that Juego.ListaServidores reads into the game's log,
// connects to the login server that its arguments name (-L2Servidor= -L2PuertoLogin=), shows its
// arguments in a small window and ends when that window closes. JUEGO_FALSO_SALIDA="seconds:code"
// ends it after that time with that exit code (0 seconds: at once, before any window).
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;

static class JuegoFalso
{
    static string Valor(string[] args, string prefijo)
    {
        return args.Where(a => a.StartsWith(prefijo)).Select(a => a.Substring(prefijo.Length)).FirstOrDefault();
    }

    [STAThread]
    static int Main(string[] args)
    {
        string host = Valor(args, "-L2Servidor="), puerto = Valor(args, "-L2PuertoLogin=");
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalteRia", "Saved", "Logs", "GalteRia.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        string hora = "[" + DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss:fff", CultureInfo.InvariantCulture) + "][  0]";
        File.WriteAllText(log, hora + "LogInit: Command Line: " + string.Join(" ", args) + "\n"
            + hora + "LogNet: Browse: " + host + ":" + puerto + "/Game/Entrada\n");
        string[] salida = (Environment.GetEnvironmentVariable("JUEGO_FALSO_SALIDA") ?? "").Split(':');
        int segundos = -1, codigo = 0;
        if (salida.Length == 2) { int.TryParse(salida[0], out segundos); int.TryParse(salida[1], out codigo); }
        if (segundos == 0) return codigo;
        TcpClient conexion = null;
        try { conexion = new TcpClient(host, int.Parse(puerto)); } catch (Exception e) { File.AppendAllText(log, hora + "LogNet: Error: " + e.Message + "\n"); }
        var ventana = new Form { Text = "GalteRia (juego de prueba)", ClientSize = new Size(520, 160) };
        ventana.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Text = string.Join(Environment.NewLine, args) });
        if (segundos > 0)
        {
            var reloj = new Timer { Interval = segundos * 1000 };
            reloj.Tick += delegate { ventana.Close(); };
            reloj.Start();
        }
        Application.Run(ventana);
        if (conexion != null) conexion.Close();
        return codigo;
    }
}
