/*
 * Runs each job of the launcher end to end through Lanzador, inside a disposable Entorno that
 * exposes data, install and site folders, a game port and the log text. Most tests build a
 * Lanzador on a Vista, which records keys, notices, hidings, server states and news. They call one
 * operation, then poll with Entorno.Esperar until Ahora reaches the expected mode, because the
 * work finishes later and Ocupado stays true meanwhile. Several tests parse the "Plan" lines of
 * Entorno.Registro to compare how many chunks each run planned to download. Static state such as
 * Canales, Red.Autorizacion, Red.LimiteBps and environment variables is set directly, so the order
 * of steps inside a test matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using WelneLor;
using Xunit;

namespace WelneLor.Pruebas
{
    // Una prueba corta por trabajo, a través del Lanzador como lo une el programa.
    public class TrabajosTests
    {
        /// <summary>
        /// Returns the chunk count of every "Plan" line for the given version, in log order, so
        /// index 0 is the first plan made for it. For example, the line "Plan 1.0.1: 3 archivos a
        /// cambiar, 1 trozos a bajar" yields [1]. With no matching line the result is an empty
        /// array.
        /// </summary>
        private static int[] TrozosABajar(string registro, string version)
        {
            // The version is escaped so that the dots in "1.0.1" match only a literal dot, not any
            // character.
            return Regex.Matches(registro, "Plan " + Regex.Escape(version) + @": \d+ archivos a cambiar, (\d+) trozos a bajar")
                .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        [Fact]
        public void Arranque_LeeAjustesYEligeLaVentana()
        {
            using (var e = new Entorno())
            {
                // No ajustes.ini has been written yet, so these are the defaults: no language
                // chosen and quality 2.
                var a = Ajustes.Cargar();
                Assert.False(a.IdiomaElegido);
                Assert.Equal(2, a.Calidad);
                // The ini is written as one key=value per line, and the next Cargar must read back
                // every key written here.
                File.WriteAllText(Path.Combine(e.Datos, "ajustes.ini"), "idioma=en\nidioma_elegido=1\ncalidad=1\nmodo=completa\n");
                a = Ajustes.Cargar();
                Assert.True(a.IdiomaElegido);
                Assert.Equal(new object[] { "en", 1, "completa" }, new object[] { a.Idioma, a.Calidad, a.Modo });

                // In this environment both channels fall back to VentanaSencilla, and only beta
                // adds the button with that text.
                foreach (var canal in new[] { "beta", "lab" })
                {
                    Canales.Elegir(canal);
                    var c = new Contexto(new Lanzador(a));
                    // Aquí no hay WebView2: la Beta abre la sencilla con el aviso del componente.
                    Assert.IsType<VentanaSencilla>(c.Ventana);
                    Assert.Equal(canal == "beta", c.Ventana.Controls.OfType<Button>().Any(b => b.Text == "Install the component"));
                    // The window is disposed each round so the form built for one channel is not
                    // left open into the next.
                    c.Ventana.Dispose();
                }
            }
        }

        [Fact]
        public void ClaveDeProbador_RechazaLaMalaYGuardaLaBuena()
        {
            // With the lab channel and a tester key in the environment, starting stops in mode
            // "clave" until a key is accepted.
            using (var e = new Entorno("lab", "ana:secreta123"))
            {
                var v = new Vista();
                var l = e.Lanzador(v);
                l.Arrancar();
                Assert.Equal("clave", l.Ahora.Modo);
                // The assertion runs without waiting, so this short key is rejected at once and
                // recorded in Claves.
                l.ProbarClave("ana:corta");
                Assert.Equal("False clave_mala", v.Claves.Last());
                l.ProbarClave("ana:equivocada");
                // Arrancar added the first entry and the short key the second, so the third one
                // belongs to this key, whose rejection arrives later.
                Entorno.Esperar(() => v.Claves.Count == 3);
                Assert.Equal("False clave_mala", v.Claves.Last());
                l.ProbarClave("ana:secreta123");
                // Only after the right key does the launcher go on to offer installing version
                // 1.0.0.
                Entorno.Esperar(() => l.Ahora.Modo == "instalar" && l.Ahora.Version == "1.0.0");
                Assert.Contains("clave_ok", v.Avisos);

                // El siguiente arranque usa la clave guardada.
                l.Parar();
                // Red.Autorizacion is static, so it is cleared to make the next launcher start
                // from the saved key rather than from memory.
                Red.Autorizacion = null;
                var v2 = new Vista();
                var l2 = e.Lanzador(v2);
                l2.Arrancar();
                // Arrancar records exactly one entry, "True " with nothing after the space, unlike
                // the "False clave_mala" of a rejected key.
                Assert.Equal("True ", v2.Claves.Single());
                Entorno.Esperar(() => l2.Ahora.Version == "1.0.0");

                // Una clave rechazada en la línea de órdenes deja seguir con la guardada.
                l2.Parar();
                Red.Autorizacion = null;
                var l3 = e.Lanzador(new Vista());
                // ClaveInicial is set before Arrancar, standing for a key given on the command
                // line; a wrong one must not block the saved key.
                l3.ClaveInicial = "ana:equivocada";
                l3.Arrancar();
                Entorno.Esperar(() => l3.Ahora.Modo == "instalar" && l3.Ahora.Version == "1.0.0");
            }
        }

        [Fact]
        public void PantallaDeInstalar_MuestraTamanosVersionSitioYRegiones()
        {
            using (var e = new Entorno())
            {
                var l = e.Lanzador(new Vista());
                l.Arrancar();
                // Version and free space are awaited together, since either may still be missing
                // when the other is already filled in.
                Entorno.Esperar(() => l.Ahora.Version != null && l.Ahora.Libre != 0);
                var s = l.Ahora;
                long exe = new FileInfo(Path.Combine(Entorno.Stubs, "bin", "JuegoFalso.exe")).Length;
                Assert.Equal("instalar", s.Modo);
                // The full need counts one more 2048-byte part than the first batch. The
                // executable's size is read from the stub file so both sums follow its build.
                Assert.Equal(4096 + 2048 + 100 + exe, s.Necesita);
                Assert.Equal(4096 + 100 + exe, s.Primera);
                Assert.True(s.Libre > 0);
                // Each region reads as id:mandatory:active; only base is mandatory, and sur starts
                // inactive.
                Assert.Equal(new[] { "base:True:True", "norte:False:True", "sur:False:False" },
                    s.Regiones.Select(r => r.Id + ":" + r.Obligatoria + ":" + r.Activa));
            }
        }

        [Fact]
        public void PrimeraInstalacion_DejaCadaArchivoConSuHuella()
        {
            using (var e = new Entorno())
            {
                // Instalado returns a launcher whose first installation has already finished.
                var l = e.Instalado(new Vista());
                var m = ManifiestoUE5.Leer(File.ReadAllBytes(Motor.RutaInstalado(e.Instalacion)));
                // Four manifest files lie outside region sur, and each one must match its SHA-256
                // on disk.
                Assert.Equal(4, m.archivos.Count(a => a.region != "sur"));
                foreach (var a in m.archivos.Where(a => a.region != "sur"))
                    Assert.Equal(a.sha256, e.Huella(e.Instalacion, a.ruta));
                // sur was not active, so its pak must never have been downloaded.
                Assert.False(File.Exists(Path.Combine(e.Instalacion, "juego", "GalteRia", "Content", "Paks", "sur.pak")));
                Assert.Equal("base,norte", File.ReadAllText(Motor.RutaRegiones(e.Instalacion)));
                Assert.True(l.Ahora.PuedeJugar);
                Assert.True(File.Exists(Path.Combine(e.Instalacion, Lanzador.NombreExe)));
            }
        }

        [Fact]
        public void Prerrequisito_SeInstalaUnaVezYUnFalloSeMuestra()
        {
            using (var e = new Entorno())
            {
                // Deleting this key under the 32-bit registry view makes the runtime look absent,
                // so the installer has to run. The false argument avoids an error when the key is
                // already gone.
                using (var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    b.DeleteSubKeyTree(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", false);
                // Linux solo guarda 8 bits del código de salida: el 1602 del rechazo no llega entero.
                Environment.SetEnvironmentVariable("VCREDIST_FALSO_CODIGO", "5");
                var l = e.Lanzador(new Vista());
                // Prerequisites are skipped unless SinPrerrequisitos is turned off, as it is here.
                l.SinPrerrequisitos = false;
                l.Arrancar();
                Entorno.Esperar(() => l.Manifiesto != null);
                l.Instalar(e.Instalacion);
                Entorno.Esperar(() => l.Ahora.Modo == "error");
                // The error code and its detail are joined with a space for a single comparison.
                Assert.Equal("vcredist_fallo código 5", l.Ahora.Error + " " + l.Ahora.ErrorDetalle);

                // Clearing the variable lets the fake installer end with code 0 on the retry.
                Environment.SetEnvironmentVariable("VCREDIST_FALSO_CODIGO", null);
                l.Actualizar(false);
                Entorno.Esperar(() => l.Ahora.Modo == "aldia" && !l.Ocupado);
                Assert.Contains("el instalador terminó con el código 0", e.Registro);
                l.Actualizar(false);
                Entorno.Esperar(() => l.Ahora.Modo == "aldia" && !l.Ocupado);
                // Exactly two "el instalador terminó" lines are expected: the failed run and the
                // successful one. The second Actualizar must therefore not run the installer
                // again.
                Assert.Equal(2, Regex.Matches(e.Registro, "el instalador terminó").Count);
            }
        }

        [Fact]
        public void Actualizacion_BajaSoloLosTrozosCambiadosYBorraLoQueSobra()
        {
            using (var e = new Entorno())
            {
                var v = new Vista();
                var l = e.Instalado(v);
                // Cambia el segundo trozo de base.pak y se quita el .ini.
                string pak = Path.Combine(e.Juego, "GalteRia", "Content", "Paks", "base.pak");
                var b = File.ReadAllBytes(pak);
                // XOR with 0xff always changes the byte, whatever its value was.
                b[1500] ^= 0xff;
                File.WriteAllBytes(pak, b);
                File.Delete(Path.Combine(e.Juego, "GalteRia", "Config", "DefaultGame.ini"));
                // Publishing 1.0.1 gives the update a newer version to move to.
                e.Publicar("1.0.1");
                l.Actualizar(false);
                Entorno.Esperar(() => l.Ahora.Modo == "aldia" && l.Ahora.Version == "1.0.1" && !l.Ocupado);
                // A single plan for 1.0.1 with one chunk shows that only the altered chunk is
                // downloaded again.
                Assert.Equal(new[] { 1 }, TrozosABajar(e.Registro, "1.0.1"));
                Assert.Contains("1 archivos cambiados, 1 borrados, 1 KB bajados", e.Registro);
                Assert.False(File.Exists(Path.Combine(e.Instalacion, "juego", "GalteRia", "Config", "DefaultGame.ini")));
                Assert.Contains("actualizado:1.0.1", v.Avisos);
            }
        }

        [Fact]
        public void Reparar_RehaceElArchivoDanado()
        {
            using (var e = new Entorno())
            {
                var v = new Vista();
                var l = e.Instalado(v);
                string rel = "GalteRia/Content/Paks/norte.pak";
                string bueno = e.Huella(e.Instalacion, rel);
                // File.OpenWrite does not truncate, so only the first 10 bytes become zeros and
                // the size stays the same. Only the hash check can find the damage.
                using (var f = File.OpenWrite(Path.Combine(e.Instalacion, "juego", rel))) f.Write(new byte[10], 0, 10);
                // Passing true asks for a repair instead of a plain update.
                l.Actualizar(true);
                Entorno.Esperar(() => v.Avisos.Contains("reparado:1"));
                Assert.Equal(bueno, e.Huella(e.Instalacion, rel));
            }
        }

        [Fact]
        public void PausaYSeguir_AprovechaLoYaBajado()
        {
            using (var e = new Entorno())
            {
                var l = e.Lanzador(new Vista());
                l.Arrancar();
                Entorno.Esperar(() => l.Manifiesto != null);
                // Throttling to 3000 bytes per second keeps the download running past 2000 bytes,
                // which leaves time to pause it.
                Red.LimiteBps = 3000;
                l.Instalar(e.Instalacion);
                Entorno.Esperar(() => l.Ahora.Fase == "descargando" && l.Ahora.Hecho > 2000);
                l.Pausar();
                // The launcher must settle in "pausa" and stop being busy before the limit is
                // lifted and Seguir is called.
                Entorno.Esperar(() => l.Ahora.Modo == "pausa" && !l.Ocupado);
                Assert.False(l.Ahora.PuedeJugar);
                Red.LimiteBps = 0;
                l.Seguir();
                Entorno.Esperar(() => l.Ahora.Modo == "aldia" && !l.Ocupado);
                var planes = TrozosABajar(e.Registro, "1.0.0");
                // planes[0] is the plan from the first start and planes[1] the plan after Seguir.
                // Fewer chunks the second time show that the part already downloaded was kept.
                Assert.True(planes[1] < planes[0], string.Join(",", planes));
            }
        }

        [Fact]
        public void Regiones_LaObligatoriaPrimeroYElRestoSePuedeJugando()
        {
            using (var e = new Entorno())
            {
                var v = new Vista();
                var l = e.Instalado(v);
                string r = e.Registro;
                // The first batch, with only base, must be logged before the message saying play
                // is allowed while norte downloads.
                Assert.True(r.IndexOf("primera tanda: base)") < r.IndexOf("Se puede jugar. Regiones por bajar en segundo plano: norte"));
                Assert.Contains("region_lista:Tierras del norte", v.Avisos);
                // Switching to sur alone keeps base, because it is mandatory, downloads sur and
                // removes norte.
                l.CambiarRegiones("sur");
                Entorno.Esperar(() => l.Ahora.Modo == "aldia" && !l.Ocupado && v.Avisos.Contains("region_lista:Islas del sur"));
                Assert.Equal("base,sur", Ajustes.Cargar().Regiones);
                Assert.True(File.Exists(Path.Combine(e.Instalacion, "juego", "GalteRia", "Content", "Paks", "sur.pak")));
                Assert.False(File.Exists(Path.Combine(e.Instalacion, "juego", "GalteRia", "Content", "Paks", "norte.pak")));
            }
        }

        [Fact]
        public void CambiarCarpeta_AprovechaLaInstalacionYBorraLaAnterior()
        {
            using (var e = new Entorno())
            {
                var v = new Vista();
                var l = e.Instalado(v);
                string nueva = Path.Combine(e.Dir, "otra", "WelneLor");
                l.CambiarCarpeta(nueva);
                Entorno.Esperar(() => l.Ahora.Modo == "aldia" && !l.Ocupado && l.Ahora.Carpeta == nueva);
                // The plan made for the move, the third one for 1.0.0 in the log, downloads no
                // chunks, because the files already installed are reused.
                Assert.Equal(0, TrozosABajar(e.Registro, "1.0.0")[2]);
                Assert.Equal(e.Instalacion, l.Ahora.Anterior);
                // De vuelta a la carpeta de la que arrancó el launcher.
                typeof(Lanzador).GetField("Exe").SetValue(l, Path.Combine(e.Instalacion, Lanzador.NombreExe));
                l.CambiarCarpeta(e.Instalacion);
                Entorno.Esperar(() => l.Ahora.Modo == "aldia" && !l.Ocupado && l.Ahora.Carpeta == e.Instalacion);
                Assert.Equal(nueva, l.Ahora.Anterior);
                // BorrarAnterior deletes the folder held in Anterior, which here is the second
                // folder.
                l.BorrarAnterior();
                Assert.False(Directory.Exists(nueva));
                Assert.Contains("anterior_borrada", v.Avisos);
            }
        }

        [Fact]
        public void Jugar_AbreElJuegoConLosAjustesYVuelveAlCerrarse()
        {
            using (var e = new Entorno())
            {
                var v = new Vista();
                var l = e.Instalado(v);
                l.CambiarModo("completa");
                l.CambiarResolucion("1280x720");
                Environment.SetEnvironmentVariable("JUEGO_FALSO_SALIDA", "3:0");
                l.Jugar();
                // The whole argument line is compared as one string, so the order of the switches
                // is part of what is tested.
                Assert.Equal("-L2Servidor=127.0.0.1 -L2PuertoLogin=" + e.PuertoJuego + " -ResX=1280 -ResY=720 -fullscreen -L2Calidad=2 -L2Idioma="
                    + l.Ajustes.Idioma + " -L2Lanzador=" + l.VersionLanzador, l.UltimosArgumentos);
                Assert.True(Juego.Abierto(e.Instalacion));
                // Two hidings are recorded: true when the game opens and false when it closes.
                Entorno.Esperar(() => v.Ocultaciones.Count == 2);
                Assert.Equal(new[] { true, false }, v.Ocultaciones);
                // DateTime.MinValue as the lower limit reads every server entry in the game's log.
                Assert.Equal(new[] { "127.0.0.1:" + e.PuertoJuego }, Juego.ListaServidores(Juego.RutaRegistroJuego, DateTime.MinValue));

                // Un juego que se cierra nada más abrir con un error trae el aviso.
                Environment.SetEnvironmentVariable("JUEGO_FALSO_SALIDA", "0:3");
                l.Jugar();
                Entorno.Esperar(() => v.Avisos.Contains("cerrado_pronto:3"));

                // Con --jugar, la comprobación de una instalación al día abre el juego sola.
                Environment.SetEnvironmentVariable("JUEGO_FALSO_SALIDA", "1:0");
                var v2 = new Vista();
                var l2 = e.Lanzador(v2);
                // JugarAlTerminar is set before Arrancar, standing for --jugar.
                l2.JugarAlTerminar = true;
                l2.Arrancar();
                Entorno.Esperar(() => v2.Hay(v2.Avisos, "abriendo"));
                // No "ocupado" notice may appear, so the game opens only after the startup check
                // has finished.
                Assert.DoesNotContain("ocupado", v2.Avisos);
            }
        }

        [Fact]
        public void Ajustes_CadaCambioSeGuardaYLoFueraDeRangoSeIgnora()
        {
            using (var e = new Entorno())
            {
                var l = e.Lanzador(new Vista());
                // Every value in these first two lines is valid and must be saved.
                l.CambiarIdioma("en"); l.CambiarVideo(false); l.CambiarSilencio(true); l.CambiarAlJugar("cerrar");
                l.CambiarModo("completa"); l.CambiarCalidad(1); l.CambiarLimite(25); l.CambiarResolucion("1280x720");
                // The values from here on are out of range, so each is ignored and the saved
                // settings keep the earlier values.
                l.CambiarIdioma("fr"); l.CambiarAlJugar("nada"); l.CambiarModo("x"); l.CambiarCalidad(7);
                l.CambiarLimite(3); l.CambiarResolucion("123x45");
                var a = Ajustes.Cargar();
                // IdiomaElegido becomes true because CambiarIdioma was called, even though nothing
                // was ever written to the ini by hand.
                Assert.Equal(new object[] { "en", true, false, true, "cerrar", "completa", 1, 25, 1280, 720 },
                    new object[] { a.Idioma, a.IdiomaElegido, a.Video, a.Silencio, a.AlJugar, a.Modo, a.Calidad, a.LimiteJuego, a.Ancho, a.Alto });
            }
        }

        [Fact]
        public void Servidor_EnLineaConJugadoresYCaidoSinPuerto()
        {
            // The open TCP connection to the game port is what makes the server report at least
            // one player.
            using (var e = new Entorno())
            using (var jugador = new TcpClient("127.0.0.1", e.PuertoJuego))
            {
                var v = new Vista();
                var l = e.Lanzador(v);
                l.Arrancar();
                Entorno.Esperar(() => l.Manifiesto != null);
                l.ConsultarServidor();
                Assert.StartsWith("linea Gardavex True ", v.Servidores.Last());
                // The fourth space-separated field of the server line is the player count.
                Assert.True(int.Parse(v.Servidores.Last().Split(' ')[3]) >= 1);
                // Entorno.Parar stops the local services, so the next query finds the server down,
                // with -1 players and no open port.
                e.Parar();
                l.ConsultarServidor();
                Assert.Equal("caido Gardavex False -1", v.Servidores.Last());
            }
        }

        [Fact]
        public void Noticias_DeLaWebYLasDelLauncherSinWeb()
        {
            using (var e = new Entorno())
            {
                var v = new Vista();
                e.Lanzador(v).Arrancar();
                // The first launcher gets exactly the one news item from the site.
                Entorno.Esperar(() => v.UltimasNoticias != null);
                Assert.Equal("Noticia de la web", v.UltimasNoticias.Single().es);
                // Once the site is stopped, the launcher still shows news, but none of it comes
                // from the web.
                e.Parar();
                var v2 = new Vista();
                e.Lanzador(v2).Arrancar();
                Entorno.Esperar(() => v2.UltimasNoticias != null);
                Assert.NotEmpty(v2.UltimasNoticias);
                Assert.DoesNotContain(v2.UltimasNoticias, n => n.es == "Noticia de la web");
            }
        }

        [Fact]
        public void SinWeb_SeJuegaLaVersionInstalada()
        {
            using (var e = new Entorno())
            {
                // The installed launcher and the site are both stopped, so the new launcher can
                // reach neither.
                e.Instalado(new Vista()).Parar();
                e.Parar();
                var l = e.Lanzador(new Vista());
                l.Arrancar();
                Entorno.Esperar(() => l.Ahora.Modo == "sinweb");
                // In mode "sinweb" the installed 1.0.0 can still be played.
                Assert.True(l.Ahora.PuedeJugar);
                Assert.Equal("1.0.0", l.Ahora.Version);
            }
        }

        [Fact]
        public void LauncherNuevo_SeMontaYSePoneEnSuSitio()
        {
            using (var e = new Entorno())
            {
                var v = new Vista();
                var l = e.Instalado(v);
                string nuevo = Path.Combine(Entorno.Stubs, "bin", "JuegoFalso.exe");
                // The stub executable is published as launcher version 99.0.0, so the running
                // launcher sees a newer one.
                e.Publicar("1.0.0", "--lanzador", nuevo + ":99.0.0");
                l.Actualizar(false);
                Entorno.Esperar(() => v.Cerrada);
                Assert.Equal("reiniciando", l.Ahora.Modo);
                string mio = Path.Combine(e.Instalacion, Lanzador.NombreExe);
                // Equal hashes show that the launcher file in the install folder was replaced by
                // the published one.
                Assert.Equal(Huella.DeArchivo(nuevo, null, null), Huella.DeArchivo(mio, null, null));
                // Exactly one ".viejo-*" copy of the old launcher is kept until LimpiarApartados
                // removes it.
                Assert.Single(Directory.GetFiles(e.Instalacion, Lanzador.NombreExe + ".viejo-*"));
                Lanzador.LimpiarApartados(e.Instalacion);
                Assert.Empty(Directory.GetFiles(e.Instalacion, Lanzador.NombreExe + ".viejo-*"));
            }
        }

        [Fact]
        public void Canales_ArgumentoIniListaDeOtroCanalYFirma()
        {
            using (var e = new Entorno())
            {
                // The ini carries an unknown key, basura, which must not stop the other keys from
                // being read.
                File.WriteAllText(Path.Combine(e.Datos, "canal.ini"), "canal=lab\norigen=http://127.0.0.1:1/\nservidor=juego.local:99\nbasura=1\n");
                // Elegir(null) takes the channel from canal.ini and reports that file as the
                // source.
                Canales.Elegir(null);
                Assert.Equal(new object[] { "lab", "canal.ini", false, "http://127.0.0.1:1/", "juego.local", 99 }, new object[] {
                    Canales.Actual.Id, Canales.Fuente, Canales.Actual.Publico, Canales.Actual.Origen, Canales.Actual.ServidorHost, Canales.Actual.ServidorPuerto });
                // The unknown line is reported in Canales.Avisos.
                Assert.Contains("basura=1", Canales.Avisos);
                // Even with canal.ini present, an explicit channel is taken and reported as coming
                // from --canal.
                Canales.Elegir("beta");
                Assert.Equal("beta --canal", Canales.Actual.Id + " " + Canales.Fuente);

                // Una lista de la Beta no vale en el laboratorio.
                e.CanalIni("lab");
                var l = e.Lanzador(new Vista());
                l.ClaveInicial = "ana:secreta123";
                l.Arrancar();
                Entorno.Esperar(() => l.Ahora.Error == "lista_mala");
                // Ni una del laboratorio en la Beta.
                e.Publicar("1.0.0", "--canal", "lab");
                e.CanalIni("beta");
                var l2 = e.Lanzador(new Vista());
                l2.Arrancar();
                Entorno.Esperar(() => l2.Ahora.Error == "lista_mala");

                string xml;
                // A new 2048-bit RSA pair: the private XML goes to a file for publishing, and the
                // public XML is kept to check the signature.
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    File.WriteAllText(Path.Combine(e.Dir, "clave.xml"), rsa.ToXmlString(true));
                    xml = rsa.ToXmlString(false);
                }
                e.Publicar("1.0.0", "--firma", Path.Combine(e.Dir, "clave.xml"));
                byte[] lista = File.ReadAllBytes(Path.Combine(e.Sitio, "manifest.json"));
                byte[] firma = File.ReadAllBytes(Path.Combine(e.Sitio, "manifest.json.firma"));
                Assert.True(ManifiestoUE5.FirmaValida(lista, firma, xml));
                // Flipping a single bit of the signature is enough to make the check fail.
                firma[7] ^= 1;
                Assert.False(ManifiestoUE5.FirmaValida(lista, firma, xml));
            }
        }
    }
}
