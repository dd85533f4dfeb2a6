// Stand-in for the discovery library's ServiceWrapper<T>, which no registry serves: a small working
// replacement that opens a net.tcp channel to the service named by host and port.
using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// This builds a channel to net.tcp://{servidor}:{puerto}/{name of T}, servidor being the
    /// server's host name. The channel is a real WCF proxy, so it implements IClientChannel.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            ChannelFactory<T> fabrica = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name));
            fabrica.Endpoint.Behaviors.Add(new KnownTypesBehavior());
            Channel = fabrica.CreateChannel();
        }
    }
}
