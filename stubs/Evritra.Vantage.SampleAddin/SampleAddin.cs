// Stand-in addin, not a Vantage addin: the payload is a list of milliseconds; it works each for that long,
// reports the running total after each, and answers the total. An empty payload gets an error response.
namespace Evritra.Vantage.SampleAddin
{
    using System;
    using System.Threading;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.Contract;

    public class SampleAddin : AddinBase
    {
        public override Response HandleContract(Action<Response> progress, Request request)
        {
            var items = (request.Payload ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 0)
            {
                return new Response
                {
                    ErrorCode = 400,
                    ErrorDesc = "The payload holds no item.",
                    Type = ResponseType.Default,
                };
            }

            var total = 0;
            foreach (var item in items)
            {
                var milliseconds = int.Parse(item);
                Thread.Sleep(milliseconds);
                total += milliseconds;
                progress(new Response { Payload = total.ToString(), Type = ResponseType.Default, });
            }

            return new Response { Payload = total.ToString(), Type = ResponseType.Default, };
        }
    }
}
