/*
 * Drives the bot end to end through BotFixture. Telegram updates go in through the API server's
 * queue, subscribers are read back from the host's repository, and notifications arrive over the
 * bot's notify endpoints the way the add-on sends them: key exchange, then an encrypted message.
 * All tests share one fixture, so the database, the sent list and the log persist between them.
 * Each test therefore uses its own chat id, and the tests that expect nothing to be sent compare
 * counts taken before and after.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nortatra.Loodsman.Common;
using Nortatra.Loodsman.NotificationService.Common.Models;
using Nortatra.Loodsman.NotificationService.Common.Utils;
using Nortatra.Loodsman.Telegram.Bot.EntityFramework;
using Nortatra.Loodsman.Telegram.Bot.Repositories;
using Xunit;

namespace Nortatra.Loodsman.Telegram.Bot.Tests
{
    public class LoodsmanBotTests : IClassFixture<BotFixture>
    {
        private readonly BotFixture _fixture;

        public LoodsmanBotTests(BotFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Queues a contact update, then polls the repository up to 100 times, 100 ms apart, until
        /// the stored phone equals the given one. After the limit it returns without failing, so
        /// callers assert on the result themselves.
        /// </summary>
        private async Task Subscribe(long chatId, string phone)
        {
            await _fixture.QueueUpdate($"{{\"chatId\":{chatId},\"firstName\":\"Ann\",\"phone\":\"{phone}\"}}");
            // The null-conditional makes a subscriber that is not stored yet count as not
            // matching.
            for (var i = 0; i < 100 && Find(chatId)?.Phone != phone; i++)
                await Task.Delay(100);
        }

        /// <summary>
        /// Uses a new scope on each call, so the scoped repository is created and disposed with it.
        /// </summary>
        private Subscriber Find(long chatId)
        {
            using (var scope = _fixture.Host.Services.CreateScope())
                return scope.ServiceProvider.GetRequiredService<IRepository<Subscriber>>().FindById(chatId);
        }

        // The add-on's three requests, with the bot's cookies.
        private async Task Notify(string phone, string text, bool exchangeKey = true)
        {
            // Each call has its own cookie container, so a key exchanged in one call never reaches
            // another; the no-key test depends on this.
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }))
            {
                // A random GUID string serves as the symmetric key. It is RSA-encrypted with the
                // bot's public key and posted, then used for AES-encrypting the message.
                var skey = Guid.NewGuid().ToString();
                if (exchangeKey)
                {
                    var publicKey = await client.GetStringAsync(_fixture.BotUrl + "/api/notify/key");
                    // The encrypted text is sent as UTF-16 bytes (Encoding.Unicode), as is the
                    // message below.
                    var keyData = Encoding.Unicode.GetBytes(RSAUtils.Encrypt(skey, publicKey));
                    (await client.PostAsync(_fixture.BotUrl + "/api/notify/key", new ByteArrayContent(keyData))).EnsureSuccessStatusCode();
                }
                var message = new NotificationMessage { User = new LoodsmanUserInfo { Phone = phone }, Text = text };
                var data = Encoding.Unicode.GetBytes(AesEx.EncryptAes(SerializeUtil.SerializeToString(message), skey));
                (await client.PostAsync(_fixture.BotUrl + "/api/notify", new ByteArrayContent(data))).EnsureSuccessStatusCode();
            }
        }

        [Fact]
        public async Task TestEndpoint_NamesAssemblyAndBotUserFromGetMe()
        {
            var answer = await new HttpClient().GetStringAsync(_fixture.BotUrl + "/api/test");
            // The version must be digits and dots, and the user name must be the one the fixture
            // passed to the API server.
            Assert.Matches(@"^Nortatra\.Loodsman\.Telegram\.Bot ver\.[\d.]+; Bot user name: loodsman_test_bot$", answer);
        }

        [Fact]
        public async Task WritingUser_IsAskedForContact_AndSharedContactIsStored()
        {
            await _fixture.QueueUpdate("{\"chatId\":201,\"firstName\":\"Bob\",\"text\":\"/start\"}");
            var asked = await _fixture.WaitSent(201, "Share your contact to receive notifications.");
            // A /start from an unknown chat must get a reply keyboard whose first button requests
            // the contact.
            Assert.True((bool)asked["replyMarkup"]["keyboard"][0][0]["request_contact"]);

            await Subscribe(201, "79001110022");
            var subscriber = Find(201);
            Assert.Equal("79001110022", subscriber.Phone);
            // The name comes from the contact update's firstName that Subscribe sends, not from
            // the /start update.
            Assert.Equal("Ann", subscriber.Name);
        }

        [Fact]
        public async Task Notify_AfterKeyExchange_SendsTextToSubscriberWhosePhoneDigitsMatch()
        {
            await Subscribe(202, "79002220033");
            // The phone is given with a plus sign, spaces, parentheses and hyphens, yet it must
            // reach the subscriber stored as bare digits.
            await Notify("+7 (900) 222-00-33", "Document approved");
            await _fixture.WaitSent(202, "Document approved");
        }

        [Fact]
        public async Task SharingAnotherContact_ChangesThePhoneNotified()
        {
            await Subscribe(203, "79003330044");
            // A second contact from the same chat replaces the stored phone, so only the new
            // number reaches this chat.
            await Subscribe(203, "79003330055");
            await Notify("79003330055", "New phone");
            await _fixture.WaitSent(203, "New phone");
        }

        [Fact]
        public async Task UnknownPhone_IsLoggedAndNothingSent()
        {
            // The sent list is shared with the other tests, so only its growth is checked.
            var before = (await _fixture.Sent()).Count;
            await Notify("+1 555 000 0000", "For nobody");
            Assert.Contains(_fixture.Log, l => l.Contains("No subscriber with phone +1 555 000 0000"));
            Assert.Equal(before, (await _fixture.Sent()).Count);
        }

        [Fact]
        public async Task NotifyWithoutKeyExchange_LogsErrorAndSendsNothing()
        {
            await Subscribe(204, "79004440055");
            var before = (await _fixture.Sent()).Count;
            // Without a key exchange, the notify post gets a non-success status, which
            // EnsureSuccessStatusCode turns into HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => Notify("79004440055", "No key", exchangeKey: false));
            Assert.Contains(_fixture.Log, l => l.Contains("Error on send message Key pair is null"));
            Assert.Equal(before, (await _fixture.Sent()).Count);
        }
    }
}
