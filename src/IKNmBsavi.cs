using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KNmBsaviBD
{
    /// <summary>
    /// This is the COM contract for the non-provider calls. Set_Appserver must be called before any
    /// other member.
    /// </summary>
    [ComVisible(true), Guid("15C10CD1-3026-4B51-8A89-EDA2034DF53B")]
    public interface IKNmBsavi
    {
        //Appserver
        void Set_Appserver(string servidor, string puerto);
        //Programas
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        /// <summary>
        /// A DBNull input is accepted and sent as a one-element array containing "".
        /// </summary>
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        /// <summary>
        /// A connection failure or timeout reconnects and logs in again. Only a connection failure
        /// runs the SQL once more.
        /// </summary>
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
