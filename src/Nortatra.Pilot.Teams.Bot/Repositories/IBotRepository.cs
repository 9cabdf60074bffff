using Nortatra.Pilot.Teams.Bot.Models;

namespace Nortatra.Pilot.Teams.Bot.Repositories
{
    /// <summary>
    /// Conversations with the bot, found by the user's e-mail.
    /// </summary>
    public interface IBotRepository : IRepository<Conversation>
    {
    }
}
