/*
 * Wraps a WS-Trust request security token as a WCF message body, serializing the stored request
 * with the supplied serializer whenever the body contents are written.
 */
using System;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.Xml;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

using Microsoft.IdentityModel;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.SharePoint.Client;
using SPImportHelper.Settings;

namespace SPImportHelperInternal
{
  internal class RequestBodyWriter : System.ServiceModel.Channels.BodyWriter
  {
    private WSTrustRequestSerializer _serializer;
    private RequestSecurityToken _rst;

    /// <summary>
    /// Passing false marks the body as unbuffered; only the serializer is null-checked, while the
    /// request is stored unchecked and handed to the serializer unchanged.
    /// </summary>
    public RequestBodyWriter(WSTrustRequestSerializer serializer, RequestSecurityToken rst)
      : base(false)//Differs from protected, do argument checking
    {
      if (serializer == null)
      {
        throw new ArgumentNullException("serializer");
      }

      _serializer = serializer;
      _rst = rst;
    }

    protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
    {
      // Each write uses a new serialization context.
      _serializer.WriteXml(_rst, writer, new WSTrustSerializationContext());
    }
  }
}
