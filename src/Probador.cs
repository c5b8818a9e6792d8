using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WelneLor
{
    // La clave de probador del laboratorio ("usuario:clave"), guardada cifrada para este usuario.
    public static class Probador
    {
        private static string Ruta { get { return Path.Combine(Datos.Carpeta, "clave.bin"); } }

        /// <summary>
        /// The rules the simple window applies: a user with no spaces or ':' and a key of at least
        /// 8 characters.
        /// </summary>
        public static bool Valida(string clave)
        {
            if (clave == null) return false;
            int dos = clave.IndexOf(':');
            if (dos <= 0) return false;
            string u = clave.Substring(0, dos);
            return !u.Any(char.IsWhiteSpace) && clave.Substring(dos + 1).Trim().Length >= 8;
        }

        public static string Cabecera(string clave)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clave));
        }

        public static void Guardar(string clave)
        {
            Directory.CreateDirectory(Datos.Carpeta);
            File.WriteAllBytes(Ruta, ProtectedData.Protect(Encoding.UTF8.GetBytes(clave), null,
                DataProtectionScope.CurrentUser));
        }

        // Null si no hay clave o no se puede leer.
        public static string Cargar()
        {
            try
            {
                if (!File.Exists(Ruta)) return null;
                string c = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Ruta), null,
                    DataProtectionScope.CurrentUser));
                return Valida(c) ? c : null;
            }
            catch { return null; }
        }
    }
}
