/*
 * Answers GET or POST on /api/test with one status line giving this assembly's name and version,
 * plus the bot user name fetched through the injected PilotBot.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Telegram.Bot.Types;

namespace Nortatra.Pilot.Telegram.Bot.Controllers
{
    [Route("/api/test")]
    [ApiController]
    public class TestController : Controller
    {
        private PilotBot _pilotBot;
        public TestController(PilotBot pilotBot)
        {
            _pilotBot = pilotBot;
        }

        [HttpPost, HttpGet]
        public async Task<string> Post()
        {
            string botUserName = await _pilotBot.GetMyUserName();

            // Gives the assembly that holds this controller, not whichever assembly started the
            // process.
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();

            return $"{assemblyName.Name} ver.{assemblyName.Version}; Bot user name: {botUserName}";
        }
    }
}
