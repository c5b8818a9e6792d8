using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace WelneLor
{
    /// <summary>
    /// A prerequisite that could not be put in place; Clave is the view's key ("vcredist_…") and
    /// the message is the key itself when there is no detail.
    /// </summary>
    public sealed class FalloPrerrequisito : Exception
    {
        public readonly string Clave;
        public FalloPrerrequisito(string clave, string detalle, Exception interior)
            : base(detalle ?? clave, interior) { Clave = clave; }
    }

    // Lo que el juego necesita de Windows: el runtime de Visual C++ x64.
    public static class Prerrequisitos
    {
        private const string ClaveVc = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

        private static bool VcInstalado()
        {
            try
            {
                using (RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey k = b.OpenSubKey(ClaveVc))
                    return k != null && Convert.ToInt32(k.GetValue("Installed", 0)) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Without the VC++ x64 runtime, downloads the manifest's installer (phase
        /// "prerrequisitos"), checks its size and hash and runs it quietly (phase "instalando_vc").
        /// </summary>
        public static void Asegurar(PrerrequisitoUE5 p, Action<string> fase, Action<long, long> avance, Func<bool> parar)
        {
            if (p == null || VcInstalado()) return;
            string exe = Path.Combine(Datos.Carpeta, "prerrequisitos", Path.GetFileName(p.ruta));
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            fase("prerrequisitos");
            long hecho = 0;
            try
            {
                Red.Descargar(Red.Url(p.ruta), exe, p.tamano, delegate(long n) { hecho += n; avance(hecho, p.tamano); }, parar);
            }
            catch (PausaException) { throw; }
            catch (Exception e) { throw new FalloPrerrequisito("vcredist_descarga", e.Message, e); }
            if (new FileInfo(exe).Length != p.tamano || Huella.DeArchivo(exe, null, null) != p.sha256)
            {
                File.Delete(exe);
                throw new FalloPrerrequisito("vcredist_huella", null, null);
            }
            fase("instalando_vc");
            int codigo;
            try
            {
                using (Process proc = Process.Start(new ProcessStartInfo(exe, "/install /quiet /norestart") { UseShellExecute = false }))
                {
                    proc.WaitForExit();
                    codigo = proc.ExitCode;
                }
            }
            catch (Exception e) { throw new FalloPrerrequisito("vcredist_fallo", e.Message, e); }
            Registro.Escribir("Visual C++ x64: el instalador terminó con el código " + codigo);
            // 3010 pide reiniciar y 1638 dice que ya hay uno igual o más nuevo: ambos valen.
            if (codigo == 1602) throw new FalloPrerrequisito("vcredist_cancelado", null, null);
            if (codigo != 0 && codigo != 3010 && codigo != 1638)
                throw new FalloPrerrequisito("vcredist_fallo", "código " + codigo, null);
            try { File.Delete(exe); } catch { }
        }
    }
}
