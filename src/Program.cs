/*
 * Main registers the embedded-assembly resolver. Arrancar then reads the command-line flags, waits
 * out a pending self-update restart and fixes the channel. It hands a configured Lanzador to a
 * Contexto, which runs the message loop until its window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace WelneLor
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Antes de tocar ningún tipo de WebView2, que va dentro del exe.
            AppDomain.CurrentDomain.AssemblyResolve += Recursos.Ensamblado;
            // NoInlining keeps Arrancar out of Main, so the types it names load only after the
            // resolver above is hooked.
            Arrancar(args);
        }

        /// <summary>
        /// Flags: --auto, --jugar, --sin-accesos, --sin-prerrequisitos, --no-cerrar, --canal X,
        /// --clave usuario:clave, and --reinicio PID (after a self-update: wait for PID to end, then
        /// clean the old copies).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Arrancar(string[] args)
        {
            int reinicio = 0;
            string canal = null, clave = null;
            bool auto = false, jugar = false, sinAccesos = false, sinPrerrequisitos = false, noCerrar = false;
            for (int i = 0; i < args.Length; i++)
            {
                // An option that takes a value consumes the next argument, which is null when the
                // option comes last; unknown arguments are skipped.
                string siguiente = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--auto": auto = true; break;
                    case "--jugar": jugar = true; break;
                    case "--sin-accesos": sinAccesos = true; break;
                    case "--sin-prerrequisitos": sinPrerrequisitos = true; break;
                    case "--no-cerrar": noCerrar = true; break;
                    case "--canal": canal = siguiente; i++; break;
                    case "--clave": clave = siguiente; i++; break;
                    // A missing or non-numeric PID leaves reinicio at 0, so no wait or cleanup
                    // happens.
                    case "--reinicio": int.TryParse(siguiente, out reinicio); i++; break;
                }
            }
            if (reinicio > 0)
            {
                // Waits at most 30 seconds; ArgumentException means the old process is already
                // gone, and cleanup runs either way.
                try { using (Process viejo = Process.GetProcessById(reinicio)) viejo.WaitForExit(30000); }
                catch (ArgumentException) { }
                Lanzador.LimpiarApartados(Path.GetDirectoryName(Application.ExecutablePath));
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Must run before Contexto reads Canales.Actual, which would otherwise choose the
            // channel without the --canal argument.
            Canales.Elegir(canal);
            Lanzador l = new Lanzador(Ajustes.Cargar())
            {
                Auto = auto, JugarAlTerminar = jugar, SinAccesos = sinAccesos, SinPrerrequisitos = sinPrerrequisitos,
                NoCerrarAlJugar = noCerrar, CanalArg = canal, ClaveInicial = clave
            };
            Application.Run(new Contexto(l));
        }
    }
}
