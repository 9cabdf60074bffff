// Stand-in for the Pilot server SDK's modifier API and an in-memory backend that answers from the
// objects, types, people, org units and user states it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.DataModifier
{
    public interface IModifierBase
    {
    }

    public interface INMetadata
    {
        IEnumerable<INUserState> UserStates { get; }
    }

    public interface IModifierBackend
    {
        INObject GetObject(Guid id);
        INType GetType(int id);
        IReadOnlyDictionary<int, INType> GetTypes();
        INPerson GetPerson(int id);
        IReadOnlyDictionary<int, INPerson> GetPeople();
        INOrganisationUnit GetOrganisationUnit(int id);
        INPerson GetPersonOnPosition(int positionId);
        IEnumerable<INPerson> GetPeopleOnPosition(int orgUnitId);
        INMetadata GetMetadata();
    }

    public static class AccessCalculator
    {
        /// <summary>
        /// An object the server grants no access to is forbidden.
        /// </summary>
        public static bool IsForbidden(INObject obj) => obj.Access == AccessLevel.None;
    }

    public class InMemoryBackend : IModifierBackend, IModifierBase, INMetadata
    {
        private readonly Dictionary<Guid, INObject> _objects = new Dictionary<Guid, INObject>();
        private readonly Dictionary<int, INType> _types = new Dictionary<int, INType>();
        private readonly Dictionary<int, INPerson> _people = new Dictionary<int, INPerson>();
        private readonly Dictionary<int, INOrganisationUnit> _units = new Dictionary<int, INOrganisationUnit>();
        private readonly List<INUserState> _userStates = new List<INUserState>();

        public InMemoryBackend Add(INObject obj) { _objects[obj.Id] = obj; return this; }
        public InMemoryBackend Add(INType type) { _types[type.Id] = type; return this; }
        public InMemoryBackend Add(INPerson person) { _people[person.Id] = person; return this; }
        public InMemoryBackend Add(INOrganisationUnit unit) { _units[unit.Id] = unit; return this; }
        public InMemoryBackend Add(INUserState state) { _userStates.Add(state); return this; }

        public INObject GetObject(Guid id) => _objects.TryGetValue(id, out var obj) ? obj : null;
        public INType GetType(int id) => _types.TryGetValue(id, out var type) ? type : null;
        public IReadOnlyDictionary<int, INType> GetTypes() => _types;
        public INPerson GetPerson(int id) => _people.TryGetValue(id, out var person) ? person : null;
        public IReadOnlyDictionary<int, INPerson> GetPeople() => _people;
        public INOrganisationUnit GetOrganisationUnit(int id) => _units.TryGetValue(id, out var unit) ? unit : null;

        /// <summary>
        /// The person whose main position is this one, else the first who holds it.
        /// </summary>
        public INPerson GetPersonOnPosition(int positionId) =>
            _people.Values.FirstOrDefault(p => p.MainPosition() == positionId) ?? _people.Values.FirstOrDefault(p => p.Positions.Contains(positionId));

        /// <summary>
        /// Everyone holding this unit or a unit below it.
        /// </summary>
        public IEnumerable<INPerson> GetPeopleOnPosition(int orgUnitId)
        {
            var units = new HashSet<int>();
            var pending = new Stack<int>(new[] { orgUnitId });
            while (pending.Count > 0)
            {
                var id = pending.Pop();
                if (units.Add(id) && _units.TryGetValue(id, out var unit))
                    foreach (var child in unit.Children)
                        pending.Push(child);
            }
            return _people.Values.Where(p => p.Positions.Any(units.Contains)).ToList();
        }

        public INMetadata GetMetadata() => this;

        public IEnumerable<INUserState> UserStates => _userStates;
    }
}
