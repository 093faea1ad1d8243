using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Xunit;

namespace KBpMejfeBD.Tests
{
    /// <summary>One test for each job of the bridge, against the stand-in service.</summary>
    public class JobTests : BridgeTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a new host, a new bridge
        /// and a new logged-in session.
        /// </summary>
        public JobTests() : base(8741)
        {
            Login();
        }

        [Fact]
        public void Set_Appserver_again_and_Dispose_close_the_channel()
        {
            // The private channel is read by reflection before Set_Appserver replaces it. The test
            // then checks that the old channel is closed and that any call after Dispose surfaces
            // as COMException.
            FieldInfo com = typeof(ServerBridge).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
            ICommunicationObject previous = (ICommunicationObject)com.GetValue(Bridge);
            Bridge.Set_Appserver("localhost", Port.ToString());
            Assert.Equal(CommunicationState.Closed, previous.State);
            Bridge.Dispose();
            object dataOut;
            Assert.Throws<COMException>(() => Bridge.Generic(new object[] { 1 }, out dataOut));
        }

        [Fact]
        public void ProgramLogin_returns_the_user_or_the_rejection()
        {
            object dataOut;
            string error;
            Assert.Equal(0, Login("luis", "secret", out dataOut, out error));
            Assert.Equal(new object[] { "luis" }, dataOut);
            Assert.Equal(1, Login("luis", "", out dataOut, out error));
            Assert.Equal("Empty user or password", error);
        }

        [Fact]
        public void AS_GetRecords_returns_the_rows()
        {
            AddRows("RECORDS", new object[] { 1, "a" }, new object[] { 2, "b" });
            int count;
            object prm = DBNull.Value;
            // A Count of 1 takes only the first row. The ref param went in as DBNull.Value and is
            // expected back as an empty string.
            object rows = Bridge.AS_GetRecords("RECORDS", 1, out count, 0, null, ref prm, ref Owner);
            Assert.Equal(new object[] { new object[] { 1, "a" } }, rows);
            Assert.Equal(1, count);
            Assert.Equal("", prm);
        }

        [Fact]
        public void AS_ApplyUpdates_adds_the_rows_and_answers_DBNull()
        {
            int errors = -1;
            object rt = Bridge.AS_ApplyUpdates("UPDATES", new object[] { new object[] { 1, "a" }, new object[] { 2, "b" } }, 0, out errors, ref Owner);
            Assert.Same(DBNull.Value, rt);
            Assert.Equal(0, errors);
            Assert.Equal(new object[] { new object[] { 1, "a" }, new object[] { 2, "b" } }, Records("UPDATES"));
        }

        [Fact]
        public void AS_GetProviderNames_lists_the_providers()
        {
            AddRows("NAMES1", new object[] { 1 });
            AddRows("NAMES2", new object[] { 1 });
            string[] names = ((string)Bridge.AS_GetProviderNames()).Split(',');
            Assert.Contains("NAMES1", names);
            Assert.Contains("NAMES2", names);
        }

        [Fact]
        public void AS_GetParams_returns_the_params_last_sent()
        {
            AddRows("PARAMS", new object[] { 1 });
            int count;
            object prm = new object[] { "a", 2 };
            Bridge.AS_GetRecords("PARAMS", -1, out count, 0, "", ref prm, ref Owner);
            Assert.Equal(new object[] { "a", 2 }, Bridge.AS_GetParams("PARAMS", ref Owner));
            prm = 7;
            Bridge.AS_GetRecords("PARAMS", -1, out count, 0, "", ref prm, ref Owner);
            Assert.Equal(new object[] { 7 }, Bridge.AS_GetParams("PARAMS", ref Owner));
            prm = DBNull.Value;
            Bridge.AS_GetRecords("PARAMS", -1, out count, 0, "", ref prm, ref Owner);
            Assert.Equal(new object[] { "" }, Bridge.AS_GetParams("PARAMS", ref Owner));
        }

        [Fact]
        public void AS_RowRequest_returns_the_row_with_that_key()
        {
            AddRows("ROWS", new object[] { 1, "a" }, new object[] { 2, "b" });
            Assert.Equal(new object[] { 2, "b" }, Bridge.AS_RowRequest("ROWS", new object[] { 2 }, 0, ref Owner));
        }

        [Fact]
        public void AS_DataRequest_sends_the_data()
        {
            AddRows("DATA", new object[] { 1 });
            Assert.Equal(new object[] { "a", 2 }, Bridge.AS_DataRequest("DATA", new object[] { "a", 2 }));
            // DBNull.Value sent as data is expected back as a one-element array holding an empty
            // string.
            Assert.Equal(new object[] { "" }, Bridge.AS_DataRequest("DATA", DBNull.Value));
        }

        [Fact]
        public void AS_Execute_deletes_the_rows()
        {
            AddRows("EXECUTE", new object[] { 1, "a" }, new object[] { 2, "b" }, new object[] { 3, "c" });
            object prm = new object[] { 1, 3 };
            // The keys 1 and 3 remove two of the three rows, leaving only { 2, "b" }.
            Bridge.AS_Execute("EXECUTE", "DELETE", ref prm, ref Owner);
            Assert.Equal(new object[] { new object[] { 2, "b" } }, Records("EXECUTE"));
        }

        [Fact]
        public void Generic_passes_the_input()
        {
            object dataOut;
            Assert.Equal(2, Bridge.Generic(new object[] { "x", 1 }, out dataOut));
            Assert.Equal(new object[] { "ana", null, "x", 1 }, dataOut);
            Assert.Equal(1, Bridge.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "ana", null, "" }, dataOut);
        }

        [Fact]
        public void BuscarFechaServidor_returns_the_server_date()
        {
            // A one-minute window is allowed because client and server read the same clock here.
            Assert.InRange(Bridge.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_records_the_exit()
        {
            Bridge.ActualizarSalidas("P42");
            Assert.Contains(new object[] { "P42", "ana" }, Records("SALIDAS"));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_returns_a_path_for_each_program()
        {
            object dataOut;
            Bridge.BuscarPathProgramaArreglo(new object[] { "P01", "P02" }, "", "U", "ana", out dataOut);
            Assert.Equal(new[] { "P01.exe", "P02.exe" }, ((object[])dataOut).Select(p => Path.GetFileName((string)p)));
        }

        [Fact]
        public void GenerarRMT_adds_a_row()
        {
            int first = Bridge.GenerarRMT(new object[] { "R1", 10 });
            // The answer is the row count after adding, so the second call must be one higher than
            // the first, whatever other tests left in RMT.
            Assert.Equal(first + 1, Bridge.GenerarRMT(new object[] { "R2", 20 }));
            Assert.Contains(new object[] { "R2", 20 }, Records("RMT"));
        }

        [Fact]
        public void AsignaEmpresa_sets_the_company()
        {
            object dataOut;
            Bridge.AsignaEmpresa(new object[] { "OTRA" });
            Bridge.Generic(new object[0], out dataOut);
            // Empty input leaves only the user and the newly assigned company.
            Assert.Equal(new object[] { "ana", "OTRA" }, dataOut);
        }

        [Fact]
        public void EjecutarSQL_selects_the_rows_or_returns_the_error()
        {
            AddRows("SQL", new object[] { 1, "a" }, new object[] { 2, "b" });
            object dataOut;
            string error;
            Assert.Equal(0, Bridge.EjecutarSQL(new object[] { "SELECT * FROM SQL" }, out dataOut, out error));
            Assert.Equal(new object[] { new object[] { 1, "a" }, new object[] { 2, "b" } }, dataOut);
            Assert.Equal(1, Bridge.EjecutarSQL(new object[] { "DROP TABLE SQL" }, out dataOut, out error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void procesar_returns_the_processed_input()
        {
            object dataOut;
            string error;
            Assert.Equal(0, Bridge.procesar(new object[] { 1, 2, 3 }, out dataOut, out error));
            Assert.Equal(new object[] { 3, 2, 1 }, dataOut);
        }
    }
}
