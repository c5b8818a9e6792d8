using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelneLor;
using Xunit;

namespace WelneLor.Pruebas
{
    // Las reglas en que se apoyan los trabajos.
    public class ReglasTests
    {
        private static ManifiestoUE5 Lista(string archivos = null)
        {
            return ManifiestoUE5.Leer(Encoding.UTF8.GetBytes("{\"version\":\"1\",\"canal\":\"beta\",\"regiones\":[" +
                "{\"id\":\"a\",\"obligatoria\":false,\"defecto\":true},{\"id\":\"b\",\"obligatoria\":true},{\"id\":\"c\"}],\"archivos\":[" +
                (archivos ?? "{\"ruta\":\"x\",\"tamano\":3,\"trozos\":[{\"h\":\"1\",\"t\":2},{\"h\":\"2\",\"t\":1}]},{\"ruta\":\"ya\",\"tamano\":5,\"region\":\"a\",\"trozos\":[{\"h\":\"3\",\"t\":5}]}," +
                 "{\"ruta\":\"yc\",\"tamano\":7,\"region\":\"c\",\"trozos\":[{\"h\":\"4\",\"t\":7}]}") + "]}"));
        }

        [Fact]
        public void Manifiesto_ReglasDeRegionesYListasInservibles()
        {
            var m = Lista();
            Assert.Equal(new[] { "a", "b" }, m.RegionesElegidas(null));
            Assert.Equal(new[] { "b", "c" }, m.RegionesElegidas("c,zz,b"));
            Assert.Equal(new[] { "b" }, m.RegionesElegidas(""));
            Assert.Equal(new[] { "x", "yc" }, m.ParaRegiones(new[] { "c" }).archivos.Select(a => a.ruta));
            Assert.Equal(new[] { "yc" }, m.ParaSoloRegiones(new[] { "c" }).archivos.Select(a => a.ruta));
            Assert.Same(m, m.ParaRegiones(null));
            Assert.Equal(3, m.archivos.Count);
            Assert.Equal(new long[] { 15, 7 }, new[] { m.Total, m.TamanoRegion("c") });
            Assert.Throws<InvalidDataException>(() => Lista("{\"ruta\":\"x\",\"tamano\":4,\"trozos\":[{\"h\":\"1\",\"t\":3}]}"));
            Assert.Throws<InvalidDataException>(() => ManifiestoUE5.Leer(Encoding.UTF8.GetBytes("{\"archivos\":[]}")));
            Assert.Throws<InvalidDataException>(() => ManifiestoUE5.Leer(Encoding.UTF8.GetBytes("{\"version\":\"1\"}")));
        }

        [Fact]
        public void Rutas_NadaSaleDeLaCarpeta()
        {
            string c = Path.Combine(Path.GetTempPath(), "carpeta");
            Assert.Equal(Path.Combine(c, "a", "b.pak"), Rutas.Resolver(c, "a/b.pak"));
            foreach (var mala in new[] { "../x", "a/../../x", "/etc/passwd", "", "a/..\\..\\x" })
                Assert.Throws<IOException>(() => Rutas.Resolver(c, mala));
            Assert.True(Rutas.EsDelJugador("GalteRia/Saved/Config/Juego.ini"));
            Assert.False(Rutas.EsDelJugador("GalteRia/Content/Saved"));
        }

        [Fact]
        public void Red_SigueLaDescargaYDistingueLosErrores()
        {
            using (var e = new Entorno("lab", "ana:secreta123"))
            {
                Red.Autorizacion = Probador.Cabecera("ana:secreta123");
                string lista = Path.Combine(e.Sitio, "manifest.json");
                byte[] todo = File.ReadAllBytes(lista);
                string parte = Path.Combine(e.Dir, "m.parte");
                File.WriteAllBytes(parte, todo.Take(100).ToArray());
                long avisado = 0;
                Red.Descargar(Red.Url("manifest.json"), parte, todo.Length, n => avisado += n, () => false);
                Assert.Equal(todo, File.ReadAllBytes(parte));
                Assert.Equal(todo.Length - 100, avisado);
                Assert.Throws<PausaException>(() => Red.Descargar(Red.Url("manifest.json"), parte + "2", todo.Length, n => { }, () => true));
                Assert.Throws<IOException>(() => Red.Descargar(Red.Url("manifest.json"), parte + "3", todo.Length + 10, n => { }, () => false));
                Assert.Throws<InvalidDataException>(() => Red.Leer(Red.Url("manifest.json"), 10, 5000));

                Assert.Equal(404, Assert.Throws<Red.ErrorHttp>(() => Red.Leer(Red.Url("nada.json"), 100, 5000)).Codigo);
                Red.Autorizacion = Probador.Cabecera("ana:otraclave");
                Assert.True(Assert.Throws<Red.ErrorHttp>(() => Red.Leer(Red.Url("manifest.json"), 100000, 5000)).ClaveRechazada);
                e.Parar();
                Assert.StartsWith("Sin conexión", Assert.Throws<IOException>(() => Red.Leer(Red.Url("manifest.json"), 100000, 5000)).Message);
            }
        }

        [Fact]
        public void FormatoYJson()
        {
            Assert.Equal("1.5 GB", Formato.Bytes(1500000000, "en"));
            Assert.Equal("1,5 GB", Formato.Bytes(1500000000, "es"));
            Assert.Equal("2 MB", Formato.Bytes(2400000, "es"));
            Assert.Equal("999 B", Formato.Bytes(999, "en"));
            Assert.StartsWith("Falta sitio en el disco C:\\. Hacen falta 5,0 GB", Formato.SinSitio("5000000000|1000000000|C:\\", "es"));
            Assert.Equal("otra cosa", Formato.SinSitio("otra cosa", "es"));
            Assert.Equal("{\"a\":\"x\\\"\\u003c\\n\",\"b\":[1,2],\"c\":null,\"d\":true,\"e\":1.235}",
                Json.Objeto("a", "x\"<\n", "b", Json.Lista(new[] { "1", "2" }), "c", null, "d", true, "e", 1.23456));
        }

        [Fact]
        public void Motor_SigueElMontajeSoloConUnaMarcaQueCuadra()
        {
            using (var e = new Entorno())
            {
                var m = ManifiestoUE5.Leer(File.ReadAllBytes(Path.Combine(e.Sitio, "manifest.json")));
                var pak = m.archivos.Single(a => a.ruta.EndsWith("base.pak"));
                string nuevos = Path.Combine(e.Instalacion, ".lanzador", "nuevo");
                Directory.CreateDirectory(nuevos);
                string tmp = Path.Combine(nuevos, pak.sha256 + ".tmp");
                // Basura con una marca que no cuadra con los trozos: se empieza de cero.
                File.WriteAllBytes(tmp, new byte[3000]);
                File.WriteAllText(tmp + ".hecho", "2 2000");
                var motor = new Motor(e.Instalacion, null) { RegionesElegidas = "base" };
                motor.Ejecutar(m, new byte[0], false);
                Assert.Equal(pak.sha256, e.Huella(e.Instalacion, pak.ruta));

                // Una marca que cuadra se cree: lo montado no se reescribe y la huella final lo delata.
                File.Delete(Path.Combine(e.Instalacion, "juego", pak.ruta));
                File.WriteAllBytes(tmp, new byte[3000]);
                File.WriteAllText(tmp + ".hecho", "2 2048");
                Assert.Contains("no coincide", Assert.Throws<IOException>(() => motor.Ejecutar(m, new byte[0], false)).Message);
                motor.Ejecutar(m, new byte[0], false);
                Assert.Equal(pak.sha256, e.Huella(e.Instalacion, pak.ruta));
            }
        }
    }
}
