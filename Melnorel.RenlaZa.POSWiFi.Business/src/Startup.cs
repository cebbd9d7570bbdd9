/*
 * OWIN start-up of the POS web API that ControladorSmartPOS and ControladorPOSAuttar host with
 * WebApp.Start<Startup>: the controllers are found by their Route/RoutePrefix attributes and
 * answer JSON.
 */
using System.Web.Http;
using Owin;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            HttpConfiguration config = new HttpConfiguration();

            config.MapHttpAttributeRoutes();
            config.Formatters.Remove(config.Formatters.XmlFormatter);

            app.UseWebApi(config);
        }
    }
}
