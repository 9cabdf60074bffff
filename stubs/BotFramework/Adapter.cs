// Stand-in for the Bot Framework ASP.NET Core adapter (Microsoft.Bot.Builder.Integration.AspNet.Core):
// reads the activity JSON the channel posts, runs the bot on it and hands a failure to OnTurnError.
// There is no sign-in here, so the request's token is not checked.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Microsoft.Bot.Builder.Integration.AspNet.Core
{
    public interface IBotFrameworkHttpAdapter
    {
        Task ProcessAsync(HttpRequest httpRequest, HttpResponse httpResponse, IBot bot, CancellationToken cancellationToken = default);
    }

    public class BotFrameworkHttpAdapter : IBotFrameworkHttpAdapter
    {
        private readonly AppCredentials _credentials;

        private readonly ILogger _logger;

        public BotFrameworkHttpAdapter(IConfiguration configuration, ILogger logger = null)
        {
            _credentials = new MicrosoftAppCredentials(configuration["MicrosoftAppId"], configuration["MicrosoftAppPassword"]);
            _logger = logger;
        }

        public Func<ITurnContext, Exception, Task> OnTurnError { get; set; }

        public async Task ProcessAsync(HttpRequest httpRequest, HttpResponse httpResponse, IBot bot, CancellationToken cancellationToken = default)
        {
            if (!HttpMethods.IsPost(httpRequest.Method))
            {
                httpResponse.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
            }

            Activity activity;
            try
            {
                using (var reader = new StreamReader(httpRequest.Body))
                {
                    activity = JsonConvert.DeserializeObject<Activity>(await reader.ReadToEndAsync(cancellationToken), Wire.Settings);
                }
            }
            catch (JsonException ex)
            {
                _logger?.LogWarning(ex, "The request body is not an activity");
                activity = null;
            }
            if (activity == null || string.IsNullOrEmpty(activity.Type) || string.IsNullOrEmpty(activity.ServiceUrl))
            {
                httpResponse.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            // The bot is called directly on the turn context here, unlike the real adapter, which
            // first runs any middleware added with Use.
            var turnContext = new TurnContext(activity, new ConnectorClient(new Uri(activity.ServiceUrl), _credentials));
            try
            {
                await bot.OnTurnAsync(turnContext, cancellationToken);
            }
            catch (Exception ex)
            {
                if (OnTurnError == null)
                {
                    throw;
                }
                await OnTurnError(turnContext, ex);
            }
            // This stub answers 200 after every turn, whereas the real adapter answers an invoke
            // activity with the status and body of the bot's invoke response.
            httpResponse.StatusCode = StatusCodes.Status200OK;
        }
    }
}
