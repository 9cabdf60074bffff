/*
 * Receives encrypted notifications over HTTP and passes them to the bot, after a key exchange
 * whose state is kept in TempData. A client first GETs api/notify/Key and receives the public half
 * of a key pair from RSAUtils.GetKeyPair, while the private half stays in TempData under "pkey".
 * It then POSTs to the same route a symmetric key encrypted with that public key, which is
 * decrypted and stored as "skey". Finally it POSTs to api/notify a payload that is decrypted with
 * AesEx using "skey", deserialized to a NotificationMessage and handed to
 * ILoodsmanBot.SendMessage.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Nortatra.Loodsman.Common;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.NotificationService.Common.Utils;

namespace Nortatra.Loodsman.Telegram.Bot.Controllers
{
    /// <summary>
    /// Контроллер приёма уведомлений
    /// </summary>
    [Route("api/notify")]
    [ApiController]
    public class LoodsmanController : Controller
    {
        private ILogger<LoodsmanController> _logger;
        private ILoodsmanBot _loodsmanBot;

        /// <inheritdoc />
        public LoodsmanController(IConfiguration configuration, ILogger<LoodsmanController> logger, ILoodsmanBot loodsmanBot)
        {
            _logger = logger;
            _loodsmanBot = loodsmanBot;
        }

        // Передача публичного ключа
        [HttpGet("Key")]
        public async Task GetPublicKey()
        {
            var keyPair = RSAUtils.GetKeyPair();
            // The private key does not go into the response; PostSymmetricKey can only decrypt
            // while this value is still in TempData, so this call must come first.
            TempData["pkey"] = keyPair.PrivateKey;

            // The public key goes out as raw UTF-8 text in the body, with no content type set
            // here.
            byte[] key = Encoding.UTF8.GetBytes(keyPair.PublicKey);
            await Response.Body.WriteAsync(key, 0, key.Length);
        }

        // Принятие симметричного ключа
        [HttpPost("Key")]
        public async Task PostSymmetricKey()
        {
            _logger.LogInformation("Get request");

            // Without a Content-Length header the action ends with the default 200 status and
            // stores nothing; a header of 0 still goes on and reads an empty body.
            if (!Request.ContentLength.HasValue)
            {
                _logger.LogInformation("Request content length is 0");
                return;
            }
            byte[] data = await ReadBodyAsync();
            _logger.LogInformation("Get SymmetricKey data");

            // The encrypted key is read as UTF-16 text, so the client must send it in that
            // encoding, unlike the UTF-8 public key above.
            string key = Encoding.Unicode.GetString(data);

            // When no private key is in TempData, the received key is dropped and no error status
            // is set.
            if (TempData.ContainsKey("pkey"))
            {
                var pkey = TempData["pkey"].ToString();

                if (string.IsNullOrEmpty(pkey))
                {
                    // This action has no catch, so the exception leaves it, unlike in PostAsync.
                    throw new Exception("Key pair is null");
                }

                // Расшифровка Симметричного ключа
                var symmetricKey = RSAUtils.Decrypt(key, pkey);

                // Сохранение симметричного ключа
                TempData["skey"] = symmetricKey;
            }
        }

        [HttpPost]
        public async Task PostAsync()
        {
            try
            {
                _logger.LogInformation("Get request");

                if (!Request.ContentLength.HasValue)
                {
                    _logger.LogInformation("Request content length is 0");
                    return;
                }
                byte[] data = await ReadBodyAsync();
                _logger.LogInformation("Get message data");

                // Получение симметричного ключа
                var symmetricKey = TempData["skey"]?.ToString();

                if (string.IsNullOrEmpty(symmetricKey))
                {
                    // Thrown when no symmetric key was stored before; the catch below turns it
                    // into status 500.
                    throw new Exception("Key pair is null");
                }

                // Расшифровка данных
                string json = Encoding.Unicode.GetString(data);
                // The payload, like the key, must arrive as UTF-16 text before AES decryption.
                var decryptedData = AesEx.DecryptAes(json, symmetricKey);
                var message = SerializeUtil.DeserializeFromString<NotificationMessage>(decryptedData);

                _logger.LogInformation("Send message to telegram");
                await _loodsmanBot.SendMessage(message);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error on send message");
                // Any failure in decoding, decryption, deserialization or sending ends here, and
                // the client gets status 500 with no body.
                Response.StatusCode = StatusCodes.Status500InternalServerError;
            }
        }

        /// <summary>
        /// Buffers the whole request body in memory; both POST actions call it after their
        /// Content-Length check.
        /// </summary>
        private async Task<byte[]> ReadBodyAsync()
        {
            using (var buffer = new MemoryStream())
            {
                await Request.Body.CopyToAsync(buffer);
                return buffer.ToArray();
            }
        }
    }
}
