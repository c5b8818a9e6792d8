/*
 * Declares an IOException subclass carrying a key and optional detail, data-contract types whose
 * member names map to serialized field names, and plain state holders. Situacion gathers progress,
 * error and region fields, and Copia hands out shallow snapshots of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace WelneLor
{
    public sealed class FalloLanzador : IOException
    {
        public readonly string Clave;
        public readonly string Detalle;
        /// <summary>
        /// The message joins the key and detail, so key "X" with detail "y" gives "X: y", and a
        /// null detail gives just "X".
        /// </summary>
        public FalloLanzador(string clave, string detalle, Exception interior)
            : base(clave + (detalle != null ? ": " + detalle : ""), interior)
        { Clave = clave; Detalle = detalle; }
    }

    [DataContract]
    public sealed class Noticia
    {
        [DataMember(Name = "fecha")] public string fecha;
        [DataMember(Name = "es")] public string es;
        [DataMember(Name = "en")] public string en;
    }

    [DataContract]
    internal sealed class ListaNoticias
    {
        [DataMember(Name = "noticias")] public List<Noticia> noticias;
    }

    [DataContract]
    internal sealed class EstadoWeb
    {
        [DataMember(Name = "login")] public bool login;
        [DataMember(Name = "juego")] public bool juego;
        /// <summary>
        /// An instance made with new starts at -1, which stays apart from a real count of zero.
        /// </summary>
        [DataMember(Name = "jugadores")] public int jugadores = -1;
    }

    public sealed class Situacion
    {
        public string Modo = "comprobando";
        public string Fase = "comprobando";
        public long Hecho;
        public long Total;
        public double Velocidad;
        public long Disco;
        /// <summary>
        /// Starts at -1 rather than zero, as jugadores does.
        /// </summary>
        public long Internet = -1;
        public string Archivo;
        public string Parte;
        public string ParteEn;
        public string Version;
        public string Error;
        public string ErrorDetalle;
        public bool PuedeJugar;
        public string Carpeta;
        public long Libre;
        public long Necesita;
        public long Primera;
        public string Anterior;
        public string Previa;
        public bool Segundo;
        public string RegionActual;
        public string RegionActualEn;
        public int RegionN;
        public int RegionDe;
        public int Reintento;
        public List<InfoRegion> Regiones;
        /// <summary>
        /// MemberwiseClone copies fields shallowly, so a copy shares its Regiones list and that
        /// list's InfoRegion objects with the original.
        /// </summary>
        public Situacion Copia() { return (Situacion)MemberwiseClone(); }
    }

    public sealed class InfoRegion
    {
        public string Id, Nombre, En;
        public long Tamano;
        public bool Obligatoria, Activa, Instalada, Descargando;
    }
}
