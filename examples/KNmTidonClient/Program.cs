/*
 * Creates KNmTidonBD.KNmTidon late-bound by its ProgId and uses that one object through both
 * IKNmTidon and IAppServer. It calls, in order: server address, login, server date, a two-row
 * update to the "clientes" provider, a read of all its rows, then the SQL text. A COMException
 * from any of these calls is printed and ends the run, and the object is disposed after the try
 * block.
 */
using System;
using System.Runtime.InteropServices;
using KNmTidonBD;
using Midas;

namespace KNmTidonClient
{
    /// <summary>
    /// Does what a COM client does: creates KNmTidonBD.KNmTidon by its ProgId and calls it through
    /// its interfaces. Arguments: host, port, user, SQL text.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            object tidon = Microsoft.VisualBasic.Interaction.CreateObject("KNmTidonBD.KNmTidon");
            IKNmTidon cliente = (IKNmTidon)tidon;
            IAppServer appServer = (IAppServer)tidon;
            try
            {
                cliente.Set_Appserver(args[0], args[1]);
                object datos;
                string error;
                // The user goes in as the first item of an object[], since input that is not an
                // array ends in COMException. Until a login succeeds, the other calls also end in
                // COMException.
                int login = cliente.ProgramLogin(new object[] { args[2] }, out datos, out error);
                Console.WriteLine("ProgramLogin: " + login + " " + Texto(datos) + " " + error);
                Console.WriteLine("BuscarFechaServidor: " + cliente.BuscarFechaServidor());

                int errores;
                object owner = null;
                object delta = new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } };
                appServer.AS_ApplyUpdates("clientes", delta, 0, out errores, ref owner);
                int filas;
                object parametros = DBNull.Value;
                // Count -1 asks for every row, and the tests show that DBNull Params and a null
                // command text are accepted.
                object registros = appServer.AS_GetRecords("clientes", -1, out filas, 0, null, ref parametros, ref owner);
                Console.WriteLine("AS_GetRecords: " + filas + " " + Texto(registros));

                int sql = cliente.EjecutarSQL(new object[] { args[3] }, out datos, out error);
                Console.WriteLine("EjecutarSQL: " + sql + " " + Texto(datos) + " " + error);
            }
            catch (COMException ex)
            {
                Console.WriteLine("COMException: " + ex.Message);
            }
            ((IDisposable)tidon).Dispose();
        }

        /// <summary>
        /// Writes a value, and the items of an array, nested ones too, between braces.
        /// </summary>
        private static string Texto(object valor)
        {
            object[] lista = valor as object[];
            // Nested arrays recurse, so the delta above prints as {{1, uno}, {2, dos}}.
            return lista == null ? Convert.ToString(valor) : "{" + string.Join(", ", Array.ConvertAll(lista, Texto)) + "}";
        }
    }
}
