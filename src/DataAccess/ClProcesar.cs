using Npgsql;

namespace DataAccess
{
    public class ClProcesar
    {
        /// <summary>
        /// Looks up the year and the dashed string saved for a document's route and company.
        /// Both outs are empty when no row matches.
        /// </summary>
        public static void ConsultaRuta(string ruta, string codigoEmpresa, NpgsqlConnection conexion, out string ano, out string cadenaGuiones)
        {
            ano = "";
            cadenaGuiones = "";
            conexion.Open();
            try
            {
                using (var comando = new NpgsqlCommand("SELECT ano, cadena_guiones FROM documento_procesar WHERE ruta = @ruta AND codigo_empresa = @codigo_empresa", conexion))
                {
                    comando.Parameters.AddWithValue("ruta", ruta);
                    comando.Parameters.AddWithValue("codigo_empresa", codigoEmpresa);
                    using (var lector = comando.ExecuteReader())
                    {
                        if (lector.Read())
                        {
                            ano = lector.IsDBNull(0) ? "" : lector.GetString(0);
                            cadenaGuiones = lector.IsDBNull(1) ? "" : lector.GetString(1);
                        }
                    }
                }
            }
            finally
            {
                conexion.Close();
            }
        }
    }
}
