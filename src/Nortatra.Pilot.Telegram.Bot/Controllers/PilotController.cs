/*
 * Handles POST api/notify: it copies the body into memory, parses it as a NotificationMessage and
 * passes it to PilotBot.SendMessage. Failures are logged and not returned, so the caller gets the
 * same empty success response whether the message was sent, had no subscriber or could not be
 * parsed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Nortatra.Pilot.NotificationEx.Common.Utils;

namespace Nortatra.Pilot.Telegram.Bot.Controllers
{
    /// <summary>
    /// Receives the notifications that the Telegram add-on posts as XML.
    /// </summary>
    [Route("api/notify")]
    [ApiController]
    public class PilotController : Controller
    {
        private ILogger<PilotController> _logger;
        private PilotBot _pilotBot;

        public PilotController(ILogger<PilotController> logger, PilotBot pilotBot)
        {
            _logger = logger;
            _pilotBot = pilotBot;
        }

        [HttpPost]
        public async Task PostAsync()
        {
            try
            {
                using (var body = new MemoryStream())
                {
                    // The body is buffered because the parser takes a byte array.
                    await Request.Body.CopyToAsync(body);

                    var notificationMessage = NotificationMessageToByteArrayUtil.ConvertToNotificationMessage(body.ToArray());
                    // Null means the bytes were not a valid NotificationMessage.
                    if (notificationMessage == null)
                    {
                        _logger.LogError("Request body is not a notification message");
                        return;
                    }

                    await _pilotBot.SendMessage(notificationMessage);
                }
            }
            catch (Exception ex)
            {
                // Catches failures while reading the body or sending, including a notification
                // without PilotObject.
                _logger.LogError(ex, "Error on send message");
            }
        }
    }
}
