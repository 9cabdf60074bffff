using Microsoft.AspNetCore.Mvc;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Nortatra.Loodsman.Telegram.Bot.Controllers
{
    [Route("/api/test")]
    [ApiController]
    public class TestController : Controller
    {
        private ILoodsmanBot _pilotBot;

        /// <inheritdoc />
        public TestController(ILoodsmanBot pilotBot)
        {
            _pilotBot = pilotBot;
        }

        [HttpPost, HttpGet]
        public async Task<string> Post()
        {
            string botUserName = await _pilotBot.GetMyUserName();
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyName assmName = assembly.GetName();
            return $"{assmName.Name} ver.{assmName.Version}; Bot user name: {botUserName}";
        }
    }
}
