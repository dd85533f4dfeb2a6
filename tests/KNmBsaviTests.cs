using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Xunit;

namespace KNmBsaviBD.Tests
{
    /// <summary>
    /// Each test hosts the stand-in application service on a free loopback port and calls it through
    /// KNmBsavi, as a COM client does. The stand-in keeps one store of providers for the whole
    /// process, so each test uses a provider name of its own.
    /// </summary>
    public class KNmBsaviTests : IDisposable
    {
        /// <summary>
        /// Kept so that Reiniciar and the slow-reply test can open a new host on the port the
        /// client is already aimed at.
        /// </summary>
        private readonly int puerto;
        /// <summary>
        /// Not readonly, because Reiniciar and one test replace the host partway through.
        /// </summary>
        private ServiceHost host;
        private readonly KNmBsavi cliente = new KNmBsavi();
        private object datos;
        private string error;
        private object ownerData = "";
        private object parametros = DBNull.Value;
        private int cuenta;

        public KNmBsaviTests()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped before
            // the host opens, so that port is free again for it.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            host = AppServer.Program.Abrir(puerto);
            cliente.Set_Appserver("localhost", puerto.ToString());
        }

        public void Dispose()
        {
            cliente.Dispose();
            // Abort ends any open session at once instead of waiting for it to close.
            host.Abort();
        }

        private int Login(string usuario)
        {
            return cliente.ProgramLogin(new object[] { usuario }, out datos, out error);
        }

        /// <summary>
        /// The server goes away and a new one listens on the same port, as after a server restart.
        /// </summary>
        private void Reiniciar()
        {
            // Aborting drops the client's session. The new host starts per-session instances with
            // no user logged in, but the provider store is static, so rows written before the
            // restart remain readable.
            host.Abort();
            host = AppServer.Program.Abrir(puerto);
        }

        /// <summary>
        /// The client's current channel gives up after a quarter of a second.
        /// </summary>
        private void AcortarEspera()
        {
            // The private field "com" holds the channel proxy. It is read on each call, so the
            // timeout is set on whichever channel the client holds at that moment.
            object canal = typeof(KNmBsavi).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente);
            ((IContextChannel)canal).OperationTimeout = TimeSpan.FromSeconds(0.25);
        }

        /// <summary>
        /// This server-side behaviour notes the name of each request and sends its reply a second
        /// later, after the service has run it.
        /// </summary>
        private class RespuestaLenta : IEndpointBehavior, IDispatchMessageInspector
        {
            /// <summary>
            /// Locked because requests can reach AfterReceiveRequest on different threads.
            /// </summary>
            public readonly List<string> Acciones = new List<string>();

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                lock (Acciones)
                {
                    // This keeps only the text after the last slash of the action, the operation
                    // name: an action ending in /EjecutarSQL gives EjecutarSQL.
                    Acciones.Add(request.Headers.Action.Substring(request.Headers.Action.LastIndexOf('/') + 1));
                }
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                // The service has already run the call by now. One second is well past the 0.25 s
                // set by AcortarEspera, so the client gives up while the server has already
                // applied the change.
                Thread.Sleep(1000);
            }
        }

        [Fact]
        public void ProgramLogin_DevuelveElUsuarioYRechazaUnoVacio()
        {
            Assert.Equal(0, Login("ana"));
            Assert.Equal(new object[] { "ana" }, (object[])datos);
            // An empty user makes ProgramLogin return 1, with the server's reason placed in error.
            Assert.Equal(1, Login(""));
            Assert.Equal("Usuario requerido", error);
        }

        [Fact]
        public void LlamadaSinLogin_EsCOMExceptionConElTextoDelServidorSinReintento()
        {
            COMException ex = Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            // The fault text arrives as the exception message exactly as the server wrote it.
            Assert.Equal("No ha iniciado sesion", ex.Message);
        }

        [Fact]
        public void Generic_DevuelveLosDatosYSuCuenta_DBNullSaleComoVacio()
        {
            Login("ana");
            object[] mixtos = { 1, "dos", 3.5, true };
            Assert.Equal(4, cliente.Generic(mixtos, out datos));
            Assert.Equal(mixtos, (object[])datos);
            // DBNull.Value reaches the server as a one-element array holding an empty string, so
            // the count is 1.
            Assert.Equal(1, cliente.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, (object[])datos);
        }

        [Fact]
        public void BuscarFechaServidor_DaElRelojDelServidor()
        {
            Login("ana");
            // A one-minute margin either side absorbs the time between the server reading its
            // clock and this check.
            Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresaYActualizarSalidas_TerminanTrasElLogin()
        {
            Login("ana");
            // Only checks that both calls return without an exception after login.
            cliente.AsignaEmpresa(new object[] { "01" });
            cliente.ActualizarSalidas("NOMINA");
        }

        [Fact]
        public void BuscarPathProgramaArregloYGenerarRMT_RespondenDesdeSusDatos()
        {
            Login("ana");
            cliente.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "par", "A", "ana", out datos);
            Assert.Equal(new object[] { "P1", "P2", "par", "A", "ana" }, (object[])datos);
            Assert.Equal(3, cliente.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQLYAS_GetRecords_TrasReiniciarElServidor_ReconectanYRepitenElLogin()
        {
            Login("ana");
            // Writes a row to Ventas before any restart; the AS_GetRecords call after the second
            // restart expects to find it.
            cliente.AS_ApplyUpdates("Ventas", new object[] { new object[] { 1 } }, 0, out cuenta, ref ownerData);
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            Assert.Equal(new object[] { "ana", "SELECT 1" }, (object[])datos);

            // Mono reports the lost connection as a timeout, which reconnects without running the
            // statement again.
            Reiniciar();
            Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "SELECT 2" }, out datos, out error));
            // The retry returns "ana", so the client logged in again on the new session with the
            // user it had kept.
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 2" }, out datos, out error));
            Assert.Equal(new object[] { "ana", "SELECT 2" }, (object[])datos);

            Reiniciar();
            // No exception is expected here: the reconnect, the new login and the read all happen
            // within this one call.
            object[] filas = (object[])cliente.AS_GetRecords("Ventas", -1, out cuenta, 0, "", ref parametros, ref ownerData);
            Assert.Equal(new object[] { 1 }, (object[])filas[0]);
        }

        [Fact]
        public void AS_ApplyUpdatesYEjecutarSQL_TrasAgotarseElTiempo_ReconectanSinRepetirse()
        {
            host.Abort();
            RespuestaLenta lenta = new RespuestaLenta();
            host = AppServer.Program.Abrir(puerto, lenta);
            cliente.Set_Appserver("localhost", puerto.ToString());
            Login("ana");

            AcortarEspera();
            COMException ex = Assert.Throws<COMException>(() => cliente.AS_ApplyUpdates("Lentos", new object[] { new object[] { 1 } }, 0, out cuenta, ref ownerData));
            // A timeout surfaces as a COMException whose message ends with the session-expired
            // text.
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", ex.Message);
            AcortarEspera();
            Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            // Each timed-out call appears once, followed by the client's fresh ProgramLogin. This
            // shows the client reconnects without sending AS_ApplyUpdates or EjecutarSQL again.
            Assert.Equal(new[] { "ProgramLogin", "AS_ApplyUpdates", "ProgramLogin", "EjecutarSQL", "ProgramLogin" }, lenta.Acciones);
        }

        [Fact]
        public void Reconexion_ConUnLoginRechazado_EsCOMExceptionConSuTexto()
        {
            Login("ana");
            // The rejected login replaces the stored one, so the reconnect after Reiniciar repeats
            // the empty user and fails with the server's text.
            Login("");
            Reiniciar();
            COMException ex = Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            Assert.Equal("Usuario requerido", ex.Message);
        }

        [Fact]
        public void ProgramLogin_SinServidor_DevuelveCeroYElMensaje()
        {
            Login("ana");
            host.Abort();
            // With no server, ProgramLogin still returns 0: datos is 0 and error carries the
            // failure text.
            Assert.Equal(0, Login("ana"));
            Assert.Equal(0, datos);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void Generic_SinServidor_NoReintentaYDaLaSesionVencida()
        {
            Login("ana");
            host.Abort();
            // Generic is not retried; the lost server shows as the same session-expired message.
            COMException ex = Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out datos));
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", ex.Message);
        }

        [Fact]
        public void AS_ApplyUpdatesYAS_GetRecords_GuardanYLeenLasFilas()
        {
            Login("ana");
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("Clientes", new object[] { new object[] { 1, "uno" }, new object[] { 2, "dos" } }, 0, out cuenta, ref ownerData));
            Assert.Equal(0, cuenta);

            // A Count of -1 asks for every row. The DBNull.Value sent in parametros comes back as
            // "".
            object[] filas = (object[])cliente.AS_GetRecords("Clientes", -1, out cuenta, 0, null, ref parametros, ref ownerData);
            Assert.Equal(2, cuenta);
            Assert.Equal(new object[] { 2, "dos" }, (object[])filas[1]);
            Assert.Equal("", parametros);

            parametros = new object[] { "x" };
            // A Count of 1 gives only the first row, and an array sent in parametros also comes
            // back as "".
            filas = (object[])cliente.AS_GetRecords("Clientes", 1, out cuenta, 0, "", ref parametros, ref ownerData);
            Assert.Equal(1, cuenta);
            Assert.Equal(new object[] { 1, "uno" }, (object[])Assert.Single(filas));
            Assert.Equal("", parametros);

            COMException ex = Assert.Throws<COMException>(() => cliente.AS_GetRecords("NoExiste", -1, out cuenta, 0, "", ref parametros, ref ownerData));
            Assert.Equal("Proveedor desconocido: NoExiste", ex.Message);
        }

        [Fact]
        public void LlamadasAS_RespondenDesdeSusDatos()
        {
            Login("ana");
            cliente.AS_ApplyUpdates("Pedidos", new object[] { new object[] { "a" }, new object[] { "b" } }, 0, out cuenta, ref ownerData);
            Assert.Contains("Pedidos", ((string)cliente.AS_GetProviderNames()).Split(','));
            Assert.Equal(2, cliente.AS_GetParams("Pedidos", ref ownerData));
            // Row 1 is the second row written, so the result is { "b" }.
            Assert.Equal(new object[] { "b" }, (object[])cliente.AS_RowRequest("Pedidos", 1, 0, ref ownerData));
            Assert.Equal(new object[] { 5, "x" }, (object[])cliente.AS_DataRequest("Pedidos", new object[] { 5, "x" }));
            Assert.Equal(new object[] { "" }, (object[])cliente.AS_DataRequest("Pedidos", DBNull.Value));

            parametros = "p";
            cliente.AS_Execute("Pedidos", "UPDATE", ref parametros, ref ownerData);
            Assert.Equal(new object[] { "UPDATE", "p" }, (object[])parametros);
        }

        [Fact]
        public void Dispose_TrasCaerElServidor_NoLanza()
        {
            Login("ana");
            host.Abort();
            // Disposing after the server has gone must not throw.
            Assert.Null(Record.Exception(() => cliente.Dispose()));
        }
    }
}
