/*
 * Exposes a WCF application-server service to COM clients. The forwarding methods pass their
 * arguments to the session channel in com, turn COM values such as DBNull into the object[]
 * arguments the contract expects, and rethrow WCF errors as COMException. Set_Appserver must run
 * first to build the channel, and ProgramLogin should run before any method that can reconnect,
 * because InicializaServer replays the stored login data on a new channel. Depending on the
 * method, a CommunicationException or TimeoutException either reconnects through InicializaServer
 * and repeats the call once, or is reported with MensajeInactividad. Dispose closes the channel,
 * or aborts it if it has faulted.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KNmBsaviBD.ServiceReference;

namespace KNmBsaviBD
{
    /// <summary>
    /// AutoDual gives COM clients a class interface that supports both early and late binding. The
    /// Guid and ProgId are the COM registration identity, so changing them breaks clients already
    /// registered against them.
    /// </summary>
    [ComVisible(true), Guid("CD3E46F1-A28B-4DBF-A397-4F3EAFBEBD19"), ProgId("KNmBsaviBD.KNmBsavi"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmBsavi : IKNmBsavi, Midas.IAppServer, IDisposable
    {
        #region IKNmBsavi Members
        /// <summary>
        /// This is the WCF channel. Set_Appserver aborts and replaces it on every call, including
        /// the calls made during a reconnect.
        /// </summary>
        private IAppServerService com;
        /// <summary>
        /// Input of the last ProgramLogin, kept so that InicializaServer can log in again with the
        /// same data after a reconnect.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Output and error text of the login that InicializaServer replays.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and port from the last Set_Appserver, which InicializaServer reuses to rebuild
        /// the channel.
        /// </summary>
        private string g_servidor;
        private string g_puerto;
        /// <summary>
        /// Appended to the exception type name in the messages for connection failures and
        /// timeouts.
        /// </summary>
        private string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object odRetorno;
            try
            {
                odRetorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop passes on as a Null
                // variant rather than Empty.
                if (odRetorno == null)
                { return DBNull.Value; }
                else
                { return odRetorno; }
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this catch must stay
                // ahead of the CommunicationException one. Otherwise a fault reported by the
                // server would cause a reconnect and a second send.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                // The retry and InicializaServer both run outside any try, so a second failure, or
                // the COMException from a failed login, reaches the caller without the wrapping
                // below.
                odRetorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (odRetorno == null)
                { return DBNull.Value; }
                else
                { return odRetorno; }
            }
            catch (TimeoutException ex)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                // The server may have applied the delta before the timeout, so it is not sent again.
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                // Other exceptions become a COMException whose message is the type name followed
                // directly by the original message, with no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Inputs are normalized before the call: a null CommandText is sent as "", and Params
            // is always sent as an object[].
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }

            object[] arrParamsTemporal;

            // Example: Params = DBNull becomes "", then the one-element array {""}. Params = 5
            // becomes {5}. An object[] is passed on unchanged.
            if (Params is object[])
            {
                arrParamsTemporal = (object[])Params;
            }
            else
            {
                arrParamsTemporal = new object[1] { Params };
            }

            object odRetorno;
            try
            {
                odRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParamsTemporal, ref OwnerData);
                // The caller's Params always comes back as "", not the array the service may have
                // written back through ref.
                Params = "";
                return odRetorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                odRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParamsTemporal, ref OwnerData);
                Params = "";
                return odRetorno;
            }
            catch (TimeoutException)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                // Unlike AS_ApplyUpdates and EjecutarSQL, a timeout here reconnects and repeats
                // the read.
                odRetorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParamsTemporal, ref OwnerData);
                Params = "";
                return odRetorno;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrParamsTemporal;
            // Data that is not DBNull is cast to object[], and DBNull is sent as {""}. This runs
            // before the try, so Data of any other type throws an InvalidCastException that is not
            // wrapped.
            if (!(Data is DBNull))
            {
                arrParamsTemporal = (object[])Data;
            }
            else
            {
                arrParamsTemporal = new object[1] { "" };
            }

            try
            {
                return com.AS_DataRequest(ProviderName, arrParamsTemporal);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                //Ejecutar Comando
                return com.AS_DataRequest(ProviderName, arrParamsTemporal);
            }
            catch (TimeoutException ex)
            {
                // A timeout here does not reconnect, so the channel is left as it is.
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                // Retried once on the new channel. Any exception from this second call propagates
                // unwrapped.
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                // Same single retry after reconnecting; OwnerData is passed through ref again on
                // the new channel.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                // Same single unguarded retry after reconnecting.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // AS_Execute is the only AS_ method that neither reconnects nor retries after a
                // connection failure. It only passes on the WCF message.
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so even a failed login leaves this input for
                // InicializaServer to replay.
                g_data_in = p_data_in;
                object[] arrDataOUT;
                // p_data_in must be an object[] or null. Any other type throws inside the try and
                // ends in the general catch.
                int result = com.ProgramLogin((object[])p_data_in, out arrDataOUT, out p_txtError);
                p_data_out = arrDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Connection failures and timeouts are not thrown. The method returns 0, puts a
                // boxed 0 in p_data_out and puts the WCF message in p_txtError.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                // Other errors keep only their message, without the type name that most other
                // methods prefix.
                throw new COMException(ex.Message);
            }

        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrDataIN;
            // DBNull input is sent as {""}, and anything else must be an object[]. This cast is
            // outside the try, so a wrong type throws an InvalidCastException unwrapped.
            if (pDataIN is DBNull)
            {
                arrDataIN = new object[1] { "" };
            }
            else
            {
                arrDataIN = (object[])pDataIN;
            }

            try
            {
                object[] arrDataOUT;
                int result = com.Generic(arrDataIN, out arrDataOUT);
                pDataOUT = arrDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A connection failure gets the inactivity message here and no reconnect, the same
                // as a timeout.
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // From here to the end of the class, the type name and the message are separated
                // by two spaces.
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arrDataOUT;
                // pDataOUT is set only when the call succeeds. Every failure path throws, so the
                // caller never receives a partial result.
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out arrDataOUT);
                pDataOUT = arrDataOUT;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // pDataIN must be an object[] or null. Any other type fails inside the try and is
                // reported through the general catch.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// Both connection failures and timeouts reconnect. Only a connection failure runs the
        /// statement a second time. The retry is not guarded, so its exceptions propagate unwrapped.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrDataOUT;
                // pStError comes from the service. After a reconnect, both the error text and the
                // output array come from the second run.
                int result = com.EjecutarSQL((object[])pDataIN, out arrDataOUT, out pStError);
                pDataOUT = arrDataOUT;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                object[] arrDataOUT;
                // The cast and the call repeat without a guard, so an InvalidCastException or a
                // second WCF failure reaches the caller as it is.
                int result = com.EjecutarSQL((object[])pDataIN, out arrDataOUT, out pStError);
                pDataOUT = arrDataOUT;
                return result;
            }
            catch (TimeoutException ex)
            {
                //Cerrrar canal y volver a abrirlo con los mismos parametros
                InicializaServer();
                // The server may have run the statement before the timeout, so it is not run again.
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        #endregion

        #region Metodos

        /// <summary>
        /// Order matters: ProgramLogin must run on the channel that Set_Appserver has just created.
        /// The contract is session-based (SessionMode.Required) and the old session has been
        /// aborted.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            // A return of 1 throws with the service's error text. A connection failure or timeout
            // inside ProgramLogin returns 0 instead, so it does not throw here.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1) { throw new COMException(g_Txterror); }
        }

        public void Set_Appserver(string servidor, string puerto)
        {
            // Stored before the channel is built, so a later reconnect targets the same endpoint.
            g_servidor = servidor;
            g_puerto = puerto;
            // Abort ends the old channel at once and, unlike Close, does not throw when the
            // channel has faulted.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The channel comes from a ServiceWrapper for this server and port. The casts to
            // IClientChannel in this class rely on the proxy implementing that interface.
            com = new KactusDiscovery.ServiceWrapper<IAppServerService>(servidor, puerto).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (com != null)
            {
                // Close throws on a faulted channel, so a faulted channel is aborted and the
                // method returns.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                    return;
                }
                ((IClientChannel)com).Close();
            }
        }

        #endregion
    }
}
