/*
 * Base contract for the client interfaces here: a progress sink for string lists and a settable
 * auth header provider.
 */
using System;
using System.Collections.Generic;

namespace Elbetix.SiriusCAD.Cloud.Client
{

    public interface IWEBServiceClient
    {
        IProgress<List<string>> Progress { get; }

        IAuthHeaderProvider AuthHeaderProvider { get; set; }
    }
}
