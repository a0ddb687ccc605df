/*
 * Tests of two database-backed helpers against the PostgreSQL database at Conexion. One inserts a
 * row under a fresh path, reads it back through ClProcesar.ConsultaRuta for its company and then
 * checks that another company gets empty outs. The other runs EnvioFEV2.EnviaCorreo over a
 * temporary folder holding a pdf and an xml and expects false.
 */
using DataAccess;
using Npgsql;
using System;
using System.IO;
using Xunit;

namespace SignSoapMessage.Tests
{
    public class ClProcesarTests
    {
        // The database that test.sh prepares.
        public const string Conexion = "Host=localhost;Username=postgres;Password=postgres;Database=security";

        [Fact]
        public void ConsultaRutaDaLaFilaDeLaRutaYVacioSinElla()
        {
            // A new Guid in the path keeps rows from earlier runs from matching, since the
            // inserted rows are never deleted.
            string ruta = "/tmp/" + Guid.NewGuid() + "/fe01.xml";
            using (var conexion = new NpgsqlConnection(Conexion))
            {
                conexion.Open();
                var comando = new NpgsqlCommand("INSERT INTO documento_procesar (codigo_empresa, ruta, ano, cadena_guiones) VALUES (@empresa, @ruta, '2026', '---')", conexion);
                comando.Parameters.AddWithValue("empresa", "E1");
                comando.Parameters.AddWithValue("ruta", ruta);
                comando.ExecuteNonQuery();
            }

            // Each call gets a new, closed connection because ConsultaRuta opens and closes it
            // itself; an already open one would make its Open call throw.
            ClProcesar.ConsultaRuta(ruta, "E1", new NpgsqlConnection(Conexion), out string ano, out string guiones);
            Assert.Equal("2026", ano);
            Assert.Equal("---", guiones);

            // Same path under company E2: the codigo_empresa condition matches no row, so both
            // outs keep their empty starting values.
            ClProcesar.ConsultaRuta(ruta, "E2", new NpgsqlConnection(Conexion), out ano, out guiones);
            Assert.Equal("", ano);
            Assert.Equal("", guiones);
        }

        [Fact]
        public void EnviaCorreoRecorreLaCarpeta()
        {
            var carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            File.WriteAllText(Path.Combine(carpeta.FullName, "fe01.pdf"), "pdf");
            File.WriteAllText(Path.Combine(carpeta.FullName, "fe01.xml"), "<Invoice/>");
            EnvioFEV2.CodigoEmpresa = "E1";

            bool retorno = EnvioFEV2.EnviaCorreo(carpeta.FullName, Conexion, Conexion, "", new FileInfo(Path.Combine(carpeta.FullName, "fe01.xml")), null, "", "", false);

            Assert.False(retorno);
        }
    }
}
