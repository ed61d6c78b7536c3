/*
 * Factory contract that builds an IIrisClient from a name, client type, listener, group type and
 * credentials.
 */
using System;

namespace Jalbevio.Iris.ClientWrapper
{
    using Jalbevio.Iris.Client.Core;

    public interface IRegistrationGenerator
    {
        IIrisClient generate(String name, String clientType, IIrisClientImplListener listener, GroupType groupType,
                    string username, string password);
    }
}
