/*
 * Answers GET or POST on api/test with the running assembly's name and version, for example "Name
 * ver.1.0.0.0;", which shows that the service is up and which build is running.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Bot.Builder;
using Microsoft.Bot.Builder.Integration.AspNet.Core;
using Microsoft.Bot.Schema;
using System.Reflection;

namespace Nortatra.Pilot.Teams.Bot.Controllers
{
    [Route("api/test")]
    [ApiController]
    public class TestController : ControllerBase
    {
        [HttpPost]
        [HttpGet]
        public string Post()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var name = assembly.GetName();

            return string.Format("{0} ver.{1};", name.Name, name.Version);
        }
    }
}
