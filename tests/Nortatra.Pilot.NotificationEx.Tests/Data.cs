/*
 * Backend returns a new InMemoryBackend on every call, so a test can add objects without affecting
 * other tests, while Done and person 1 are single static instances reused everywhere. Task builds
 * task objects whose executor, state and relations refer to entries in that backend, and Params
 * builds activity contexts. Unit 11 is not in the backend and unit 12 has no children; the path
 * resolver tests rely on both facts.
 */
using System;
using System.Collections.Generic;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Welletec.Pilot.ServerExtensions.SDK;

namespace Nortatra.Pilot.NotificationEx.Tests
{
    // A task type, three people on positions 11-13 (12 and 13 under unit 10), a user state.
    static class Data
    {
        public static readonly DUserState Done = new DUserState { Name = "done", Title = "Done" };
        /// <summary>
        /// Person 1 is the initiating person in the tests and one of the default task subscribers.
        /// </summary>
        public static readonly DPerson Ivan = new DPerson { Id = 1, DisplayName = "Ivan Ivanov", Positions = new[] { 11 } };

        /// <summary>
        /// The task type's count and price carry format configurations (D4, and N2 under de-DE)
        /// that AttributeFormatter applies; the other attributes carry none.
        /// </summary>
        public static InMemoryBackend Backend() => new InMemoryBackend()
            .Add(new DType { Id = 1, Name = "task", Title = "Task", Attributes = new INAttribute[]
                {
                    new DAttribute { Name = "name", Type = MAttrType.String, ShowInTree = true },
                    new DAttribute { Name = "executor", Type = MAttrType.OrgUnit },
                    new DAttribute { Name = "state", Type = MAttrType.UserState },
                    new DAttribute { Name = "count", Type = MAttrType.Integer, Configuration = "<c><Format>{0:D4}</Format></c>" },
                    new DAttribute { Name = "countOfSheets", Type = MAttrType.Integer },
                    new DAttribute { Name = "price", Type = MAttrType.Decimal, Configuration = "<c><Format>{0:N2}</Format><Culture>de-DE</Culture></c>" }
                } })
            .Add(new DType { Id = 2, Name = "doc" })
            .Add(Ivan)
            .Add(new DPerson { Id = 2, DisplayName = "Petr Petrov", Positions = new[] { 12 } })
            .Add(new DPerson { Id = 3, DisplayName = "Sidor Sidorov", Positions = new[] { 13 } })
            .Add(new DOrganisationUnit { Id = 10, Children = new[] { 12, 13 } }).Add(new DOrganisationUnit { Id = 12 })
            .Add(Done);

        /// <summary>
        /// The executor defaults to unit 12 and the subscribers are 1 and 3. The state points at
        /// Done. Each related object becomes a Child relation whose Id and TargetId are both the
        /// related object's Id.
        /// </summary>
        public static DObject Task(string name, int executor = 12, params DObject[] related) => new DObject
        {
            TypeId = 1,
            Subscribers = new[] { 1, 3 },
            Attributes = new Dictionary<string, DValue>
            {
                ["name"] = new DValue { StrValue = name },
                ["executor"] = new DValue { ArrayIntValue = new[] { executor } },
                ["state"] = new DValue { GuidValue = Done.Id },
                ["count"] = new DValue { IntValue = 42 },
                ["countOfSheets"] = new DValue { IntValue = 3 },
                ["price"] = new DValue { DecimalValue = 1234.5m }
            },
            Relations = Array.ConvertAll(related, r => new DRelation { Id = r.Id, Type = ObjectRelationType.Child, TargetId = r.Id })
        };

        /// <summary>
        /// Sets Target and copies each pair into Params; a later pair with the same key overwrites
        /// an earlier one.
        /// </summary>
        public static ServerActivityContext Params(TargetType target, params (string, object)[] values)
        {
            var context = new ServerActivityContext { Target = target };
            foreach (var (key, value) in values)
                context.Params[key] = value;
            return context;
        }
    }
}
