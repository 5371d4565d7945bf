/*
 * Web API surface for the module; defines no methods of its own.
 */
using Newtonsoft.Json;
using ModuleShared;

namespace FiveMModule
{
    public class WebMethods : WebMethodsBase
    {
        public WebMethods(IApplicationWrapper application, ILogger log) : base ()
        {

        }

    }

}
