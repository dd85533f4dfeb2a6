// Stand-in for what .NET Framework's WCF does by itself: Mono's WCF ignores [ServiceKnownType], so
// the object[] values that the contract allows fail on the wire. This endpoint behaviour, added on
// the client (ServiceWrapper) and on the stand-in server's host, writes and reads every message part
// with a DataContractSerializer that knows the operation's known types.
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace KactusDiscovery
{
    /// <summary>
    /// This sets the formatter of every client and dispatch operation of the endpoint.
    /// </summary>
    public class KnownTypesBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            foreach (ClientOperation operacion in clientRuntime.Operations)
            {
                operacion.Formatter = new KnownTypesFormatter(endpoint.Contract.Operations.Find(operacion.Name));
            }
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (DispatchOperation operacion in endpointDispatcher.DispatchRuntime.Operations)
            {
                operacion.Formatter = new KnownTypesFormatter(endpoint.Contract.Operations.Find(operacion.Name));
            }
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>
    /// This writes the return value and the parts of a message, in order, inside the body's wrapper
    /// element, and reads them back the same way. Mono hands the client side arrays as long as the
    /// method's parameter list, and the dispatch side arrays of the message's parts only.
    /// </summary>
    internal class KnownTypesFormatter : IClientMessageFormatter, IDispatchMessageFormatter
    {
        private readonly OperationDescription operacion;
        private readonly MessageDescription solicitud;
        private readonly MessageDescription respuesta;

        public KnownTypesFormatter(OperationDescription operacion)
        {
            this.operacion = operacion;
            solicitud = operacion.Messages[0];
            respuesta = operacion.Messages[1];
        }

        public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
        {
            return Escribir(messageVersion, solicitud, null, parameters, Posicion);
        }

        public object DeserializeReply(Message message, object[] parameters)
        {
            return Leer(message, respuesta, parameters, Posicion);
        }

        public void DeserializeRequest(Message message, object[] parameters)
        {
            Leer(message, solicitud, parameters, parte => parte.Index);
        }

        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
        {
            return Escribir(messageVersion, respuesta, result, parameters, parte => parte.Index);
        }

        private int Posicion(MessagePartDescription parte)
        {
            return operacion.SyncMethod.GetParameters().First(p => p.Name == parte.Name).Position;
        }

        private DataContractSerializer Serializador(MessagePartDescription parte)
        {
            Type tipo = parte.Type.IsByRef ? parte.Type.GetElementType() : parte.Type;
            return new DataContractSerializer(tipo, parte.Name, parte.Namespace, operacion.KnownTypes);
        }

        private static bool TieneRetorno(MessageDescription mensaje)
        {
            return mensaje.Body.ReturnValue != null && mensaje.Body.ReturnValue.Type != typeof(void);
        }

        private Message Escribir(MessageVersion version, MessageDescription mensaje, object resultado, object[] valores, Func<MessagePartDescription, int> indice)
        {
            return Message.CreateMessage(version, mensaje.Action, new Cuerpo(this, mensaje, resultado, valores, indice));
        }

        private object Leer(Message message, MessageDescription mensaje, object[] valores, Func<MessagePartDescription, int> indice)
        {
            XmlDictionaryReader lector = message.GetReaderAtBodyContents();
            lector.ReadStartElement(mensaje.Body.WrapperName, mensaje.Body.WrapperNamespace);
            object resultado = null;
            if (TieneRetorno(mensaje))
            {
                resultado = Serializador(mensaje.Body.ReturnValue).ReadObject(lector);
            }
            foreach (MessagePartDescription parte in mensaje.Body.Parts)
            {
                valores[indice(parte)] = Serializador(parte).ReadObject(lector);
            }
            return resultado;
        }

        private class Cuerpo : BodyWriter
        {
            private readonly KnownTypesFormatter formato;
            private readonly MessageDescription mensaje;
            private readonly object resultado;
            private readonly object[] valores;
            private readonly Func<MessagePartDescription, int> indice;

            public Cuerpo(KnownTypesFormatter formato, MessageDescription mensaje, object resultado, object[] valores, Func<MessagePartDescription, int> indice)
                : base(true)
            {
                this.formato = formato;
                this.mensaje = mensaje;
                this.resultado = resultado;
                this.valores = valores;
                this.indice = indice;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(mensaje.Body.WrapperName, mensaje.Body.WrapperNamespace);
                if (TieneRetorno(mensaje))
                {
                    formato.Serializador(mensaje.Body.ReturnValue).WriteObject(writer, resultado);
                }
                foreach (MessagePartDescription parte in mensaje.Body.Parts)
                {
                    formato.Serializador(parte).WriteObject(writer, valores[indice(parte)]);
                }
                writer.WriteEndElement();
            }
        }
    }
}
