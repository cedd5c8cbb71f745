/*
 * Groups the service object, address, binding and contract type needed to host one WCF endpoint.
 */
using System;
using System.ServiceModel;     
using System.ServiceModel.Channels;

namespace CpcpServiceLibrary
{

    public struct CpcpServiceConfiguration
    {
        public CpcpService serviceInstance;
        public Uri endpointAddress;
        public Binding endpointBinding;
        public Type endpointContract;

    }

}
