// Stand-in for the Pilot server extensions SDK: the activity contract and the contexts the server
// hands to an activity, with plain classes a host fills in.
using System.Collections.Generic;
using System.Threading.Tasks;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;

namespace Welletec.Pilot.ServerExtensions.SDK
{
    /// <summary>
    /// Source: the object of the event; Element: the objects related to it.
    /// </summary>
    public enum TargetType { Source, Element }

    public enum RelationFilterByChangeKind { AddedRelations, RemovedRelations }

    public interface IServerActivity
    {
        string Name { get; }
        Task RunAsync(IModifierBase modifier, IModifierBackend backend, IServerActivityContext serverActivityContext, IAutomationEventContext automationEventContext);
    }

    public interface IServerActivityContext
    {
        IDictionary<string, object> Params { get; }
        IDictionary<string, string> Errors { get; }
        TargetType Target { get; }
        ObjectRelationType? RelationType { get; }
        RelationFilterByChangeKind? RelationFilterByChangeKind { get; }
    }

    public interface IAutomationEventContext
    {
        INObject Source { get; }
        IEnumerable<INChange> Changes { get; }
        INPerson InitiatingPerson { get; }
    }

    public class ServerActivityContext : IServerActivityContext
    {
        public IDictionary<string, object> Params { get; set; } = new Dictionary<string, object>();
        public IDictionary<string, string> Errors { get; } = new Dictionary<string, string>();
        public TargetType Target { get; set; }
        public ObjectRelationType? RelationType { get; set; }
        public RelationFilterByChangeKind? RelationFilterByChangeKind { get; set; }
    }

    public class AutomationEventContext : IAutomationEventContext
    {
        public INObject Source { get; set; }
        public IEnumerable<INChange> Changes { get; set; } = new List<INChange>();
        public INPerson InitiatingPerson { get; set; }
    }
}
