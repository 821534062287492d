/*
 * Answers every NuGet credential request with the console API proxy's credentials, ignoring the
 * URI, proxy, credential type and retry flag.
 */
using Obvorix.Common.Web.Services;
using NuGet;
using System;
using System.Net;

namespace PelvoTia
{
    public class SharpDevelopCredentialProvider : ICredentialProvider
    {
        public ICredentials GetCredentials(Uri uri, IWebProxy proxy, CredentialType credentialType, bool retrying)
        {
            return ConsoleAPI.Proxy.Credentials;
        }
    }
}
