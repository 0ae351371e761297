using System;
using System.Data;
using System.Data.SqlClient;

namespace MapView___MeldaZa
{
    /// <summary>
    /// Quick queries for the map window. Each call runs the SQL text as it is given, on its own
    /// connection opened and closed around the call; errors reach the caller.
    /// </summary>
    public static class MisFunciones
    {
        /// <summary>
        /// Set by frmMap.BuscamoslaCadenadeConexion from the value read in "Total.xml".
        /// </summary>
        public static string CadenaConexion { get; set; }

        /// <summary>
        /// Returns the first column of the first row as text, or "" when there is no row or the
        /// value is NULL.
        /// </summary>
        public static string ConsultarDatoRapido(string sql)
        {
            using (SqlConnection conexion = new SqlConnection(CadenaConexion))
            using (SqlCommand comando = new SqlCommand(sql, conexion))
            {
                conexion.Open();
                object dato = comando.ExecuteScalar();
                if (dato == null || dato == DBNull.Value)
                {
                    return "";
                }
                return dato.ToString();
            }
        }

        /// <summary>
        /// Returns every row of the query in a DataTable, with the given parameters.
        /// </summary>
        public static DataTable ExtraerTabla(string sql, params SqlParameter[] parametros)
        {
            DataTable tabla = new DataTable();
            using (SqlConnection conexion = new SqlConnection(CadenaConexion))
            using (SqlDataAdapter adaptador = new SqlDataAdapter(sql, conexion))
            {
                adaptador.SelectCommand.Parameters.AddRange(parametros);
                conexion.Open();
                adaptador.Fill(tabla);
            }
            return tabla;
        }
    }
}
