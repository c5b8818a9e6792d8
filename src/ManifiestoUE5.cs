using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace WelneLor {
    // Un trozo de un archivo: su huella (y nombre en obj/), su tamaño y lo que ocupa servido.
    [DataContract]
    public sealed class Trozo {
        [DataMember(Name = "h")] public string h;
        [DataMember(Name = "t")] public long t;
        // Tamaño servido en deflate crudo; 0 = se sirve tal cual.
        [DataMember(Name = "z")] public long z;
        public long Servido { get { return z > 0 ? z : t; } }
    }

    // Un archivo del juego, con su ruta bajo 'juego' separada por '/'.
    [DataContract]
    public sealed class ArchivoUE5 {
        [DataMember(Name = "ruta")] public string ruta;
        [DataMember(Name = "tamano")] public long tamano;
        [DataMember(Name = "sha256")] public string sha256;
        // Nula o vacía: común a todas las regiones.
        [DataMember(Name = "region")] public string region;
        [DataMember(Name = "trozos")] public List<Trozo> trozos;
        // Solo en la entrada del launcher.
        [DataMember(Name = "version")] public string version;
    }

    [DataContract]
    public sealed class RegionUE5 {
        [DataMember(Name = "id")] public string id;
        [DataMember(Name = "nombre")] public string nombre;
        [DataMember(Name = "en")] public string en;
        [DataMember(Name = "obligatoria")] public bool obligatoria;
        // Marcada cuando no hay nada guardado.
        [DataMember(Name = "defecto")] public bool defecto;
    }

    [DataContract]
    public sealed class ServidorUE5 {
        [DataMember(Name = "nombre")] public string nombre;
        [DataMember(Name = "host")] public string host;
        [DataMember(Name = "puerto")] public int puerto;
    }

    [DataContract]
    public sealed class PrerrequisitoUE5 {
        [DataMember(Name = "id")] public string id;
        [DataMember(Name = "ruta")] public string ruta;
        [DataMember(Name = "tamano")] public long tamano;
        [DataMember(Name = "sha256")] public string sha256;
    }

    // La lista de una versión publicada: archivos, regiones, servidor y prerrequisitos.
    [DataContract]
    public sealed class ManifiestoUE5 {
        [DataMember(Name = "version")] public string version;
        [DataMember(Name = "canal")] public string canal;
        [DataMember(Name = "servidor")] public ServidorUE5 servidor;
        [DataMember(Name = "lanzador")] public ArchivoUE5 lanzador;
        [DataMember(Name = "exe")] public string exe;
        [DataMember(Name = "argumentos")] public string argumentos;
        [DataMember(Name = "regiones")] public List<RegionUE5> regiones;
        [DataMember(Name = "archivos")] public List<ArchivoUE5> archivos;
        [DataMember(Name = "prerrequisitos")] public List<PrerrequisitoUE5> prerrequisitos;

        /// <summary>
        /// Throws when the manifest cannot be used: no version, no file list, or a file whose
        /// chunks do not add up to its size.
        /// </summary>
        public static ManifiestoUE5 Leer(byte[] bytes) {
            ManifiestoUE5 m;
            using (var s = new MemoryStream(bytes))
                m = (ManifiestoUE5)new DataContractJsonSerializer(typeof(ManifiestoUE5)).ReadObject(s);
            if (m == null || string.IsNullOrEmpty(m.version)) throw new InvalidDataException("La lista no trae versión.");
            if (m.archivos == null) throw new InvalidDataException("La lista no trae archivos.");
            if (m.regiones == null) m.regiones = new List<RegionUE5>();
            if (m.prerrequisitos == null) m.prerrequisitos = new List<PrerrequisitoUE5>();
            foreach (var a in m.lanzador == null ? m.archivos : m.archivos.Concat(new[] { m.lanzador })) {
                if (a == null || string.IsNullOrEmpty(a.ruta) || a.trozos == null || a.trozos.Sum(t => t.t) != a.tamano)
                    throw new InvalidDataException("Los trozos no suman el tamaño de " + (a == null ? "un archivo" : a.ruta) + ".");
            }
            return m;
        }

        // RSA con SHA-256 sobre los bytes del manifiesto; false ante cualquier fallo.
        public static bool FirmaValida(byte[] bytes, byte[] firma, string clavePublicaXml) {
            try {
                using (var rsa = new RSACryptoServiceProvider()) {
                    rsa.FromXmlString(clavePublicaXml);
                    return rsa.VerifyData(bytes, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            } catch {
                return false;
            }
        }

        public static string UnirRegiones(IEnumerable<string> ids) {
            return string.Join(",", ids);
        }

        public bool TieneRegiones { get { return regiones != null && regiones.Count > 0; } }
        public long Total { get { return archivos.Sum(a => a.tamano); } }

        public RegionUE5 Region(string id) {
            return regiones.FirstOrDefault(r => r.id == id);
        }

        public PrerrequisitoUE5 Prerrequisito(string id) {
            return prerrequisitos.FirstOrDefault(p => p.id == id);
        }

        public long TamanoRegion(string id) {
            return archivos.Where(a => a.region == id).Sum(a => a.tamano);
        }

        /// <summary>
        /// The mandatory regions plus those of the comma list that exist, in manifest order; a
        /// null list stands for the manifest's default choice.
        /// </summary>
        public List<string> RegionesElegidas(string lista) {
            var pedidas = lista == null ? null
                : new HashSet<string>(lista.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
            return regiones.Where(r => r.obligatoria || (pedidas == null ? r.defecto : pedidas.Contains(r.id)))
                .Select(r => r.id).ToList();
        }

        // Copia con los archivos comunes y los de las regiones dadas; null = el manifiesto tal cual.
        public ManifiestoUE5 ParaRegiones(ICollection<string> ids) {
            if (ids == null) return this;
            return Copia(a => string.IsNullOrEmpty(a.region) || ids.Contains(a.region));
        }

        // Copia solo con los archivos de esas regiones.
        public ManifiestoUE5 ParaSoloRegiones(ICollection<string> ids) {
            return Copia(a => !string.IsNullOrEmpty(a.region) && ids.Contains(a.region));
        }

        private ManifiestoUE5 Copia(Func<ArchivoUE5, bool> usar) {
            var c = (ManifiestoUE5)MemberwiseClone();
            c.archivos = archivos.Where(usar).ToList();
            return c;
        }
    }
}
