using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Bot.Builder;
using Microsoft.Bot.Builder.Integration.AspNet.Core;
using Microsoft.Bot.Schema;

namespace Nortatra.Pilot.Teams.Bot.Controllers
{
    [Route("api/messages")]
    [ApiController]
    public class BotController : ControllerBase
    {
        readonly IBotFrameworkHttpAdapter Adapter;
        readonly IBot Bot;

        /// <summary>
        /// The adapter and bot come from DI: one adapter for the whole app, and a new bot for each
        /// request.
        /// </summary>
        public BotController(IBotFrameworkHttpAdapter adapter, IBot bot)
        {
            Adapter = adapter;
            Bot = bot;
        }

        /// <summary>
        /// GET is routed here as well as POST. The adapter handles both the same way.
        /// </summary>
        [HttpPost]
        [HttpGet]
        public async Task PostAsync()
        {
            // Delegate the processing of the HTTP POST to the adapter.
            // The adapter will invoke the bot.
            await Adapter.ProcessAsync(Request, Response, Bot);
        }
    }
}
