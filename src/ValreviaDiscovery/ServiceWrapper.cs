using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace ValreviaDiscovery
{
    /// <summary>
    /// Opens channels of contract T to the application server at net.tcp://host:port/.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private ChannelFactory<T> factory;

        public ServiceWrapper(string host, string port)
        {
            // Text encoding over TCP keeps the session the contract requires; Mono's binary
            // encoder fails as a client.
            factory = new ChannelFactory<T>(new CustomBinding(new TextMessageEncodingBindingElement(), new TcpTransportBindingElement()),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/"));
            ObjectArraySerializer.Apply(factory.Endpoint.Contract);
        }

        public T Channel
        {
            get { return factory.CreateChannel(); }
        }
    }

    /// <summary>
    /// Mono ignores [ServiceKnownType(typeof(object[]))] on the operations, so an object part
    /// carrying object[] would not (de)serialize. This serializer knows object[] on every operation.
    /// </summary>
    internal class ObjectArraySerializer : DataContractSerializerOperationBehavior
    {
        public ObjectArraySerializer(OperationDescription operation) : base(operation)
        {
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            List<Type> types = new List<Type>(knownTypes ?? new Type[0]);
            types.Add(typeof(object[]));
            return new DataContractSerializer(type, name, ns, types);
        }

        /// <summary>
        /// Puts this serializer on each operation of the contract, client or service side.
        /// </summary>
        internal static void Apply(ContractDescription contract)
        {
            foreach (OperationDescription operation in contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new ObjectArraySerializer(operation));
            }
        }
    }
}
