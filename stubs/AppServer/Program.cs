// Stand-in for the application server, which can't be had: a console program that hosts
// ServicioAppServer on a loopback port so that KNmBsavi has a server to call.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KactusDiscovery;
using KNmBsaviBD.ServiceReference;

namespace AppServer
{
    public static class Program
    {
        /// <summary>
        /// This opens a host at net.tcp://localhost:{puerto}/IAppServerService, the address that
        /// ServiceWrapper builds from ("localhost", puerto). The endpoint gets KnownTypesBehavior, then
        /// any further behaviours given.
        /// </summary>
        public static ServiceHost Abrir(int puerto, params IEndpointBehavior[] comportamientos)
        {
            ServiceHost host = new ServiceHost(typeof(ServicioAppServer));
            ServiceEndpoint punto = host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/" + typeof(IAppServerService).Name);
            punto.Behaviors.Add(new KnownTypesBehavior());
            foreach (IEndpointBehavior comportamiento in comportamientos)
            {
                punto.Behaviors.Add(comportamiento);
            }
            host.Open();
            return host;
        }

        /// <summary>
        /// Usage: AppServer.exe PORT. It runs until Enter is pressed, or until it is killed when its
        /// input is not a terminal.
        /// </summary>
        public static void Main(string[] args)
        {
            ServiceHost host = Abrir(int.Parse(args[0]));
            Console.WriteLine("AppServer escuchando en " + host.Description.Endpoints[0].Address);
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            host.Close();
        }
    }
}
