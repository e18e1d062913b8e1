// Stand-in for Windows Identity Foundation (Microsoft.IdentityModel), which no registry serves and
// Mono lacks: the three WS-Trust types that RequestBodyWriter hands on.
using System.Xml;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    public class RequestSecurityToken
    {
    }

    public class WSTrustSerializationContext
    {
    }

    public abstract class WSTrustRequestSerializer
    {
        public abstract void WriteXml(RequestSecurityToken request, XmlWriter writer, WSTrustSerializationContext context);
    }
}
