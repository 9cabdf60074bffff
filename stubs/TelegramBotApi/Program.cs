// Stand-in for the Telegram Bot API server, for runs and tests on this machine: see TelegramBotApiServer.
namespace TelegramBotApi
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TelegramBotApiServer.Create(args).Run();
        }
    }
}
