// Does the COM client's part: creates the bridge, connects, signs in and runs each job once.
using System;
using System.Linq;
using KBpMejfeBD;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Prints nested object[] values recursively as braces and other values through
        /// Convert.ToString, so { 1, { 2, "x" } } prints as "{ 1, { 2, x } }" and null prints as an
        /// empty string.
        /// </summary>
        private static string Show(object value)
        {
            object[] items = value as object[];
            return items == null ? Convert.ToString(value) : "{ " + string.Join(", ", items.Select(Show)) + " }";
        }

        public static void Main(string[] args)
        {
            ServerBridge bridge = new ServerBridge();
            bridge.Set_Appserver(args.Length > 0 ? args[0] : "localhost", args.Length > 1 ? args[1] : "8733");
            // The same owner is passed by ref to every AS_ call. prm starts as DBNull.Value and is
            // reused below as the DELETE keys.
            object dataOut, owner = null, prm = DBNull.Value;
            string error;
            int count;
            Console.WriteLine("ProgramLogin: " + bridge.ProgramLogin(new object[] { "ana", "secret" }, out dataOut, out error) + " " + Show(dataOut));
            bridge.AsignaEmpresa(new object[] { "ACME" });
            // Delta is an array of rows. The first element of each row is the key that
            // AS_RowRequest and AS_Execute match on.
            Console.WriteLine("AS_ApplyUpdates: " + Show(bridge.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, 0, out count, ref owner)) + " errors " + count);
            // A Count of -1 asks for every row instead of the first Count rows.
            Console.WriteLine("AS_GetRecords: " + Show(bridge.AS_GetRecords("CLIENTES", -1, out count, 0, null, ref prm, ref owner)) + " count " + count);
            Console.WriteLine("AS_GetProviderNames: " + Show(bridge.AS_GetProviderNames()));
            Console.WriteLine("AS_GetParams: " + Show(bridge.AS_GetParams("CLIENTES", ref owner)));
            Console.WriteLine("AS_RowRequest: " + Show(bridge.AS_RowRequest("CLIENTES", new object[] { 2 }, 0, ref owner)));
            Console.WriteLine("AS_DataRequest: " + Show(bridge.AS_DataRequest("CLIENTES", new object[] { "a", "b" })));
            prm = new object[] { 1 };
            bridge.AS_Execute("CLIENTES", "DELETE", ref prm, ref owner);
            Console.WriteLine("AS_Execute DELETE 1: " + Show(bridge.AS_GetRecords("CLIENTES", -1, out count, 0, "", ref prm, ref owner)));
            Console.WriteLine("Generic: " + bridge.Generic(new object[] { "x", "y" }, out dataOut) + " " + Show(dataOut));
            Console.WriteLine("BuscarFechaServidor: " + bridge.BuscarFechaServidor());
            bridge.ActualizarSalidas("P01");
            Console.WriteLine("ActualizarSalidas: " + Show(bridge.AS_GetRecords("SALIDAS", -1, out count, 0, "", ref prm, ref owner)));
            bridge.BuscarPathProgramaArreglo(new object[] { "P01", "P02" }, "", "U", "ana", out dataOut);
            Console.WriteLine("BuscarPathProgramaArreglo: " + Show(dataOut));
            Console.WriteLine("GenerarRMT: " + bridge.GenerarRMT(new object[] { "R1", 10 }) + ", " + bridge.GenerarRMT(new object[] { "R2", 20 }));
            Console.WriteLine("EjecutarSQL: " + bridge.EjecutarSQL(new object[] { "SELECT * FROM RMT" }, out dataOut, out error) + " " + Show(dataOut));
            Console.WriteLine("procesar: " + bridge.procesar(new object[] { 1, 2, 3 }, out dataOut, out error) + " " + Show(dataOut));
            bridge.Dispose();
        }
    }
}
