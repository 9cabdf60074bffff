/*
 * Answers GET and POST on /api/test with one diagnostic line built from the executing assembly's
 * name and version and the bot's user name.
 */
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
        private ILoodsmanBot _loodsmanBot;

        /// <inheritdoc />
        public TestController(ILoodsmanBot loodsmanBot)
        {
            _loodsmanBot = loodsmanBot;
        }

        [HttpPost, HttpGet]
        public async Task<string> Post()
        {
            // The bot is asked first, so if that call fails, no text is returned.
            string botUserName = await _loodsmanBot.GetMyUserName();
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            return $"{assemblyName.Name} ver.{assemblyName.Version}; Bot user name: {botUserName}";
        }
    }
}
