using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace KNmBsaviBD.ServiceReference
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmBsaviWCF", SessionMode = SessionMode.Required)]
    public interface IAppServerService
    {
        //AppServer
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmBsaviWCF/AS_ApplyUpdatesResponse"), ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmBsaviWCF/AS_GetRecordsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmBsaviWCF/AS_DataRequestResponse"), ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmBsaviWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmBsaviWCF/AS_GetParamsResponse"), ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmBsaviWCF/AS_RowRequestResponse"), ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/AS_Execute", ReplyAction = "http://kactus/IKNmBsaviWCF/AS_ExecuteResponse"), ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        //Programs
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmBsaviWCF/ProgramLoginResponse"), ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/Generic", ReplyAction = "http://kactus/IKNmBsaviWCF/GenericResponse"), ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmBsaviWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmBsaviWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmBsaviWCF/BuscarPathProgramaArregloResponse"), ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmBsaviWCF/GenerarRMTResponse"), ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmBsaviWCF/AsignaEmpresaResponse"), ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        [OperationContract(Action = "http://kactus/IKNmBsaviWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmBsaviWCF/EjecutarSQLResponse"), ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
