/*
 * Declares the call each addin implements: a request and a Response callback in, a response out.
 */
namespace Evritra.VantageService.Utilities.Addin
{
    using System;
    using Evritra.VantageService.Utilities.Contract;

    public abstract class AddinBase
    {
        public abstract Response HandleContract(Action<Response> progress, Request request);
    }
}
