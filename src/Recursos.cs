using System;
using System.IO;
using System.Reflection;

namespace WelneLor
{
    /// <summary>
    /// The files that the exe carries inside (web/ and the WebView2 loaders under wv2/), put in a
    /// folder of its own below Datos.Carpeta when first asked, and again when the exe changes; a
    /// copy of WelneLor.exe alone thus starts with everything.
    /// </summary>
    public static class Recursos
    {
        private static readonly object cerrojo = new object();
        private static string carpeta;

        public static string Carpeta
        {
            get { lock (cerrojo) return carpeta ?? (carpeta = Preparar()); }
        }

        public static string CarpetaWeb { get { return Path.Combine(Carpeta, "web"); } }

        private static string Preparar()
        {
            Assembly yo = typeof(Recursos).Assembly;
            string c = Path.Combine(Datos.Carpeta, "recursos");
            string marca = Path.Combine(c, "version.txt");
            // La marca es la del propio exe: cambia con cada versión del launcher.
            string version = yo.ManifestModule.ModuleVersionId.ToString();
            if (File.Exists(marca) && File.ReadAllText(marca) == version) return c;
            foreach (string n in yo.GetManifestResourceNames())
            {
                string rel = n.Replace('\\', '/');
                if (!rel.StartsWith("web/") && !rel.StartsWith("wv2/")) continue;
                string f = Path.Combine(c, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                using (Stream s = yo.GetManifestResourceStream(n))
                using (FileStream o = File.Create(f))
                    s.CopyTo(o);
            }
            File.WriteAllText(marca, version);
            return c;
        }

        // Los ensamblados de WebView2 van dentro del exe.
        public static Assembly Ensamblado(object o, ResolveEventArgs e)
        {
            using (Stream s = typeof(Recursos).Assembly.GetManifestResourceStream(new AssemblyName(e.Name).Name + ".dll"))
            {
                if (s == null) return null;
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return Assembly.Load(m.ToArray());
            }
        }
    }
}
