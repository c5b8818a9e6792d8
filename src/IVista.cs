/*
 * Declares the contract every platform view implements: calls that push settings, status, server
 * data, news, notices and key results into the view, plus window control, a hand-off of actions to
 * the interface, and a folder picker.
 */
using System;
using System.Collections.Generic;

namespace WelneLor
{
    // Interfaz que deben implementar todas las plataformas.
    public interface IVista
    {
        void Ajustes(Ajustes a, string versionLanzador, List<Resolucion> resoluciones);
        void Situacion(Situacion s);
        void Servidor(string estado, string nombre, int ms, int jugadores);
        void Noticias(List<Noticia> lista);
        void Aviso(string clave, string detalle);
        void Clave(bool guardada, string error, string detalle);

        /// <summary>
        /// One boolean member covers both hiding and showing again.
        /// </summary>
        void   Ocultar(bool ocultar);
        void   Cerrar();
        void   Traer();
        void   EnInterfaz(Action a);
        string ElegirCarpeta(string actual);
    }
}
