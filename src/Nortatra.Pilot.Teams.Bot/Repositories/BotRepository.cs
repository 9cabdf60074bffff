/*
 * Supplies IBotRepository as the generic repository over Conversation rows, bound to
 * ConversationsContext.
 */
using Nortatra.Pilot.Teams.Bot.Models;

namespace Nortatra.Pilot.Teams.Bot.Repositories
{
    class BotRepository : RepositoryBase<Conversation>, IBotRepository
    {
        public BotRepository(ConversationsContext context) : base(context)
        { }        
    }
}
