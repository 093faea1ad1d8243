using System;
using System.Linq;
using System.ServiceModel;
using KBpMejfeBD;

namespace KBpMejfeBD.Tests
{
    /// <summary>
    /// Opens the stand-in service on a port of the test class's own and signs a ServerBridge in,
    /// as a COM client does.
    /// </summary>
    public abstract class BridgeTest : IDisposable
    {
        protected readonly int Port;
        protected ServiceHost Host;
        protected readonly ServerBridge Bridge = new ServerBridge();
        /// <summary>
        /// Passed by ref to every AS_ call, so all the calls of one test share it.
        /// </summary>
        protected object Owner = null;

        protected BridgeTest(int port)
        {
            Port = port;
            Host = KBpMejfeWCF.KBpMejfeWCF.Open(port);
            Bridge.Set_Appserver("localhost", port.ToString());
        }

        protected int Login(string user, string password, out object dataOut, out string error)
        {
            return Bridge.ProgramLogin(new object[] { user, password }, out dataOut, out error);
        }

        protected void Login()
        {
            object dataOut;
            string error;
            Login("ana", "secret", out dataOut, out error);
        }

        protected object[] Records(string provider)
        {
            int count;
            object prm = DBNull.Value;
            // A Count of -1 reads every row, and DBNull.Value is sent as the params.
            return (object[])Bridge.AS_GetRecords(provider, -1, out count, 0, null, ref prm, ref Owner);
        }

        protected void AddRows(string provider, params object[][] rows)
        {
            int errors;
            Bridge.AS_ApplyUpdates(provider, rows.Cast<object>().ToArray(), 0, out errors, ref Owner);
        }

        public void Dispose()
        {
            Bridge.Dispose();
            Host.Abort();
        }
    }
}
