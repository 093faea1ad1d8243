// A plain stand-in for the real IKBpMejfeWCF service, which cannot be had here. It keeps provider
// tables in memory (a provider is a name, its rows are object[]) and, per session, the user and the
// company; every answer is computed from the request and that state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text.RegularExpressions;
using KactusDiscovery;
using KBpMejfeBD.ServiceReference;

namespace KBpMejfeWCF
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KBpMejfeWCF : IKBpMejfeWCF
    {
        private static readonly Dictionary<string, List<object[]>> rows = new Dictionary<string, List<object[]>>();
        private static readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        private string user;
        private object company;

        public static void Main(string[] args)
        {
            ServiceHost host = Open(args.Length > 0 ? int.Parse(args[0]) : 8733);
            Console.WriteLine("Listening on " + host.BaseAddresses[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Opens the service on net.tcp://localhost:{port}/KBpMejfeWCF.
        /// </summary>
        public static ServiceHost Open(int port)
        {
            ServiceHost host = new ServiceHost(typeof(KBpMejfeWCF), new Uri("net.tcp://localhost:" + port + "/KBpMejfeWCF"));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKBpMejfeWCF), new NetTcpBinding(SecurityMode.None), "");
            KnownTypesBehavior.ApplyTo(endpoint);
            host.Open();
            return host;
        }

        private void LoggedIn()
        {
            if (user == null) throw new FaultException("No login in this session");
        }

        private static List<object[]> Provider(string name)
        {
            List<object[]> table;
            if (!rows.TryGetValue(name ?? "", out table)) throw new FaultException("Unknown provider " + name);
            return table;
        }

        private void AddRow(string provider, object[] row)
        {
            lock (rows)
            {
                if (!rows.ContainsKey(provider)) rows[provider] = new List<object[]>();
                rows[provider].Add(row);
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            if (pDataIN.Length < 2 || string.IsNullOrEmpty(pDataIN[0] as string) || string.IsNullOrEmpty(pDataIN[1] as string))
            {
                pStError = "Empty user or password";
                return 1;
            }
            user = (string)pDataIN[0];
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            company = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public int procesar(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            LoggedIn();
            pDataOut = pDataIn.Reverse().ToArray();
            pStError = "";
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            AddRow("SALIDAS", new object[] { pStCodProg, user });
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            AddRow("RMT", pDataIN);
            lock (rows) return rows["RMT"].Count;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(p => (object)Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p + ".exe")).ToArray();
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            pDataOUT = null;
            Match select = Regex.Match(pDataIN[0] as string ?? "", @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!select.Success)
            {
                pStError = "Only SELECT * FROM <provider> is served";
                return 1;
            }
            lock (rows) pDataOUT = Provider(select.Groups[1].Value).ToArray<object>();
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            LoggedIn();
            foreach (object row in (object[])Delta) AddRow(ProviderName, (object[])row);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            LoggedIn();
            lock (rows)
            {
                List<object[]> table = Provider(ProviderName);
                object[] result = (Count < 0 ? table : table.Take(Count)).ToArray<object>();
                RecsOut = result.Length;
                parameters[ProviderName] = Params;
                return result;
            }
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            lock (rows) return string.Join(",", rows.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            LoggedIn();
            lock (rows)
            {
                Provider(ProviderName);
                object result;
                parameters.TryGetValue(ProviderName, out result);
                return result;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            LoggedIn();
            object key = ((object[])Row)[0];
            lock (rows)
            {
                object[] found = Provider(ProviderName).FirstOrDefault(r => Equals(r[0], key));
                if (found == null) throw new FaultException("No row " + key + " in " + ProviderName);
                return found;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            LoggedIn();
            lock (rows) Provider(ProviderName);
            return Data;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            LoggedIn();
            if (CommandText != "DELETE") throw new FaultException("Unknown command " + CommandText);
            object[] keys = (object[])Params;
            lock (rows)
            {
                Provider(ProviderName).RemoveAll(r => keys.Contains(r[0]));
                parameters[ProviderName] = Params;
            }
        }
    }
}
