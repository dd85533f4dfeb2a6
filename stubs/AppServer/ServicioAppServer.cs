// Stand-in for the application server's service, which can't be had: it answers every call from its
// inputs, keeps one session per client and one store of providers for the whole server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmBsaviBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// One instance serves one client session. Every call but ProgramLogin needs a user logged in.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServicioAppServer : IAppServerService
    {
        /// <summary>
        /// Provider name to rows, shared by all sessions.
        /// </summary>
        private static readonly Dictionary<string, List<object>> proveedores = new Dictionary<string, List<object>>();
        private string usuario;
        public object[] Empresa { get; private set; }
        public string Salidas { get; private set; }

        private void ValidarSesion()
        {
            if (usuario == null)
            {
                throw new FaultException("No ha iniciado sesion");
            }
        }

        /// <summary>
        /// The caller must hold the lock on proveedores.
        /// </summary>
        private List<object> Filas(string ProviderName)
        {
            ValidarSesion();
            List<object> filas;
            if (!proveedores.TryGetValue(ProviderName, out filas))
            {
                throw new FaultException("Proveedor desconocido: " + ProviderName);
            }
            return filas;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ValidarSesion();
            lock (proveedores)
            {
                if (!proveedores.ContainsKey(ProviderName))
                {
                    proveedores[ProviderName] = new List<object>();
                }
                proveedores[ProviderName].AddRange((object[])Delta);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            lock (proveedores)
            {
                List<object> filas = Filas(ProviderName);
                object[] registros = (Count == -1 ? filas : filas.Take(Count)).ToArray();
                RecsOut = registros.Length;
                return registros;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            ValidarSesion();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            ValidarSesion();
            lock (proveedores)
            {
                return string.Join(",", proveedores.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            lock (proveedores)
            {
                return Filas(ProviderName).Count;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            lock (proveedores)
            {
                return Filas(ProviderName)[Convert.ToInt32(Row)];
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            ValidarSesion();
            Params = new object[] { CommandText, Params };
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            if (pDataIN == null || pDataIN.Length == 0 || string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "Usuario requerido";
                return 1;
            }
            usuario = (string)pDataIN[0];
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            ValidarSesion();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            ValidarSesion();
            Salidas = pStCodProg;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            ValidarSesion();
            pDataOUT = pArrPrograma.Concat(new object[] { pStParams, pStTipUsua, pStCodUsua }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            ValidarSesion();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            ValidarSesion();
            Empresa = pDataIN;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            ValidarSesion();
            pDataOUT = new object[] { usuario, pDataIN[0] };
            pStError = "";
            return 0;
        }
    }
}
