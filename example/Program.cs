using System;
using KNmBsaviBD;

namespace Example
{
    /// <summary>
    /// Usage: Example.exe HOST PORT USER. It does what a COM client does with KNmBsavi: log in, read
    /// the server date, apply two rows to a provider and read them back, run one SQL statement.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            KNmBsavi cliente = new KNmBsavi();
            cliente.Set_Appserver(args[0], args[1]);
            object datos;
            string error;
            int resultado = cliente.ProgramLogin(new object[] { args[2] }, out datos, out error);
            Console.WriteLine("ProgramLogin: " + resultado + " " + error);
            if (resultado == 1)
            {
                cliente.Dispose();
                return 1;
            }
            Console.WriteLine("Fecha del servidor: " + cliente.BuscarFechaServidor());

            object ownerData = "";
            int errores;
            cliente.AS_ApplyUpdates("Ejemplo", new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } }, 0, out errores, ref ownerData);
            object parametros = DBNull.Value;
            int registros;
            object[] filas = (object[])cliente.AS_GetRecords("Ejemplo", -1, out registros, 0, "", ref parametros, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + registros + " filas");
            foreach (object[] fila in filas)
            {
                Console.WriteLine("  " + string.Join(", ", fila));
            }

            object respuesta;
            resultado = cliente.EjecutarSQL(new object[] { "SELECT 1" }, out respuesta, out error);
            Console.WriteLine("EjecutarSQL: " + resultado + " " + string.Join(", ", (object[])respuesta));
            cliente.Dispose();
            return 0;
        }
    }
}
