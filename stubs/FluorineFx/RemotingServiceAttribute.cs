// Stand-in for the FluorineFx remoting library, which no registry here serves:
// it holds only the attribute that marks a class as a remoting service for the gateway.
using System;

namespace FluorineFx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RemotingServiceAttribute : Attribute
    {
    }
}
