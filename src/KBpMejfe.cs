/*
 * Exposes a COM object that passes its service calls on to a remote WCF service channel held in
 * com. It casts the variant object arguments that COM clients send into object[] arrays and turns
 * failures into COMException. Set_Appserver must run first to build the channel. ProgramLogin
 * should run next, because it stores the login data that InicializaServer replays when a broken
 * connection is rebuilt. Some methods handle a CommunicationException or TimeoutException by
 * rebuilding the channel, logging in again and retrying the call once; others only raise a
 * COMException carrying the inactivity message.
 */
using System;
using Midas;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;
using KBpMejfeBD.ServiceReference;

namespace KBpMejfeBD
{
    /// <summary>
    /// COM contract of the bridge. The object parameters carry variant arrays that the
    /// implementation casts to object[], and the out parameters return the server's results and
    /// error text.
    /// </summary>
    [Guid("D1C257FC-1FA0-41D2-81AD-C151AD744AE3")]
    [ComVisible(true)]
    public interface IServerBridge
    {

        void Set_Appserver(string host, string port);
        int ProgramLogin(
            object p_data_in, 
            out object p_data_out, 
            out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(
            object pArrPrograma,
			string pStParams,
            string pStTipUsua,
            string pStCodUsua,
            out object pDataOUT);

        int GenerarRMT(
            object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(
            object pDataIN,
			out object pDataOUT,
			out string pStError);
        
        int procesar(object pDataIn, out object pDataOut, out string pStError);
    }

    /// <summary>
    /// AutoDual publishes a class interface with both late-bound and vtable access to every public
    /// member, including the IAppServer methods. The ProgId lets late-bound clients create the
    /// object by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("676AD935-04A9-491C-A959-0D195C08DE05")]
    [ProgId("KBpMejfeBD.KBpMejfe")]
    public class ServerBridge
    : IServerBridge, IAppServer, IDisposable
    {
        /// <summary>
        /// Stays null until Set_Appserver runs. InicializaServer replaces it with a fresh channel
        /// on reconnect, so callers must not cache it.
        /// </summary>
        ServiceReference.IKBpMejfeWCF com;
        /// <summary>
        /// Last login input, saved by ProgramLogin so that InicializaServer can log in again with
        /// the same data.
        /// </summary>
        private object g_data_in = null;
        /// <summary>
        /// Receive the output of the replayed login in InicializaServer; only g_Txterror is read
        /// afterwards, as the text of the COMException raised when that login returns 1.
        /// </summary>
        private object g_data_out = null;
        private string g_Txterror = null;
        /// <summary>
        /// Saved by Set_Appserver for InicializaServer to rebuild the channel.
        /// </summary>
        private string g_host = null;
        private string g_port = null;
		
		/// <summary>
		/// User-facing text telling the user that the idle time was exceeded and asking them to log
		/// in again. It is appended to the exception type name when a call fails for timeout or
		/// communication reasons.
		/// </summary>
		private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        #region IAppServer Members

        /// <summary>
        /// On a communication or timeout failure, rebuilds the session and repeats the update once;
        /// a failure in that second attempt propagates as the raw WCF exception, because sibling
        /// catch clauses do not catch exceptions thrown inside a catch block.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object rt = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, which COM interop marshals as a null variant
                // rather than an empty one.
                return rt == null ? DBNull.Value : rt;
            }
            catch (FaultException exception)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // ahead of the CommunicationException one. Otherwise a fault reported by the
                // server would trigger a reconnect and a second send of the same Delta.
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
				// InicializaServer builds a new channel and replays the saved login, and throws
				// COMException if that login returns 1.
				InicializaServer();
                object rt = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return rt == null ? DBNull.Value : rt;
            }
            catch (TimeoutException)
            {
				InicializaServer();
                object rt = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return rt == null ? DBNull.Value : rt;
            }
            catch (Exception exception)
            {
                // The type name and message are joined with no separator, e.g.
                // "System.InvalidCastException" directly followed by the message text.
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // These checks run outside the try block, so they are not wrapped.
            if (CommandText == null) CommandText = "";
            if (Params is DBNull) Params = "";
            // The service expects an array: a DBNull Params becomes {""}, and a scalar such as 5
            // becomes {5}, while an existing object[] is passed as is.
            object[] prm = Params is object[] ? (object[])Params : new object[] { Params };

            try
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref prm, ref OwnerData);
                // The caller's Params always comes back as an empty string; any values the service
                // wrote into prm are not copied back.
                Params = "";
                return result;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
				InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref prm, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
				InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref prm, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            // DBNull becomes {""}; any other value must already be object[]. Because the cast runs
            // before the try block, an InvalidCastException reaches the caller unwrapped.
            object[] param = Data is DBNull ? new object[] { "" } : (object[])Data;

            try
            {
                return com.AS_DataRequest(ProviderName, param);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
				// Only communication failures are retried here; a timeout is reported with the
				// inactivity message, unlike AS_ApplyUpdates and AS_GetRecords, which retry on
				// both.
				InicializaServer();
                return com.AS_DataRequest(ProviderName, param);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Uses the same pattern as AS_DataRequest: one reconnect and retry on a communication
        /// failure, and the inactivity message on a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
				InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed by ref straight through, so changes made by the service reach the
        /// COM caller, including after a retry.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
				InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
				InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A communication failure is reported with its own message, and Params
        /// and OwnerData are passed through by ref unchanged in shape.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        #endregion

        #region IServerBridge Members

        /// <summary>
        /// Also called by InicializaServer with the saved input, so it must not depend on any state
        /// that a reconnect resets.
        /// </summary>
        public int ProgramLogin(
            object p_data_in,
            out object p_data_out,
            out string p_txtError)
        {
            try
            {
                // Saved before the call, so the input is kept for later replay even if this login
                // fails.
                g_data_in = p_data_in;
                // The input must be an object[]; any other value throws InvalidCastException,
                // which the last clause converts into a COMException.
                object[] rData_In = (object[])p_data_in;
                object[] data_out;
                int rt = com.ProgramLogin(rData_In, out data_out, out p_txtError);
                p_data_out = data_out;

                return rt;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                // Reports the failure through the out values instead of throwing: p_data_out
                // becomes a boxed 0, not an array, and the result is 0. InicializaServer only
                // treats 1 as failure, so its caller goes on to retry.
                p_data_out = 0;
                p_txtError = exception.Message;
                return 0;
            }
            catch (TimeoutException exception)
            {
                p_data_out = 0;
                p_txtError = exception.Message;
                return 0;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            // Same DBNull-to-{""} rule as AS_DataRequest, but both communication and timeout
            // failures are raised with the inactivity message and no retry.
            object[] data_in = pDataIN is DBNull ? new object[] { "" } : (object[])pDataIN;

            try
            {
                object[] rdata_out;
                int rt = com.Generic(data_in, out rdata_out);
                pDataOUT = rdata_out;
                return rt;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // No retry. From here on, the type name and message are separated by two spaces.
                return com.BuscarFechaServidor();
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void BuscarPathProgramaArreglo(
            object pArrPrograma, 
            string pStParams, 
            string pStTipUsua, 
            string pStCodUsua, 
            out object pDataOUT)
        {
            try
            {
                // The program list must be an object[]; the three strings go to the service as
                // they are.
                object[] data_in = (object[])pArrPrograma;
                object[] data_out;
                com.BuscarPathProgramaArreglo(
                    data_in, pStParams, pStTipUsua, pStCodUsua, 
                    out data_out);
                pDataOUT = data_out;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] data_in = (object[])pDataIN;
                // Returns the service's int unchanged; this code gives no meaning to particular
                // values.
                return com.GenerarRMT(data_in);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // No result is returned; only exceptions signal failure.
                object[] data_in = (object[])pDataIN;
                com.AsignaEmpresa(data_in);
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] data_in = (object[])pDataIN;
                object[] data_out;
                // pStError is filled by the service and is only meaningful when this call returns
                // normally.
                int rt = com.EjecutarSQL(data_in, out data_out, out pStError);
                pDataOUT = data_out;
                return rt;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException)
            {
				InicializaServer();
                // The cast is repeated because locals declared in the try block are out of scope
                // here. The whole call runs again, so the SQL can be sent twice if the first send
                // reached the server.
                object[] data_in = (object[])pDataIN;
                object[] data_out;
                int rt = com.EjecutarSQL(data_in, out data_out, out pStError);
                pDataOUT = data_out;
                return rt;
            }
            catch (TimeoutException)
            {
				InicializaServer();
                object[] data_in = (object[])pDataIN;
                object[] data_out;
                int rt = com.EjecutarSQL(data_in, out data_out, out pStError);
                pDataOUT = data_out;
                return rt;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName +
					"  " + exception.Message);
            }
        }

        public int procesar(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                // Unlike EjecutarSQL, this method does not retry; every transport failure becomes
                // a COMException carrying the inactivity message.
                object[] data_in = (object[])pDataIn;
                object[] data_out;
                int rt = com.procesar(data_in, out data_out, out pStError);
                pDataOut = data_out;
                return rt;
            }
            catch (FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        #endregion

        #region Funciones Internas
        
        /// <summary>
        /// Order matters: the channel is rebuilt first from the saved host and port, and then the
        /// saved login is replayed on it. Because this runs inside catch blocks, any exception it
        /// throws replaces the original one.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            // A result of 1 is treated as a rejected login; a 0 from a transport failure inside
            // ProgramLogin does not throw, so the caller's retry still runs.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            } 
        }

        /// <summary>
        /// The arguments are kept so that InicializaServer can build an identical channel later.
        /// Calling this again aborts the previous channel, which may be lost already, before it
        /// replaces com.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            // Abort returns at once and does not throw on a faulted channel, whereas Close would
            // throw on one that has already failed.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The casts to IClientChannel elsewhere rely on this channel object also implementing
            // that interface.
            com = new ServiceWrapper<IKBpMejfeWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted channel cannot be closed gracefully, so it is aborted; otherwise Close lets
        /// pending work finish. com is not reset to null, so the same channel is examined again if
        /// Dispose runs twice.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }  
        
        #endregion
    }
}
