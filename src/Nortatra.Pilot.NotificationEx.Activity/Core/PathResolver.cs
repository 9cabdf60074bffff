/*
 * Resolves a dot-separated path such as "new.attr.x" against a change and its initiating person,
 * returning every value the path reaches that has the requested type. The path is walked one
 * segment at a time, and each resolver turns a segment into zero or more child resolvers. A path
 * can therefore fan out, for example over an object's subscribers or a person's positions, while
 * an unknown segment ends that branch. The root accepts old, new and initiatingPerson; objects,
 * attributes, people, org units and user states each know their own segments, and
 * SimplePartResolver holds a plain value as a leaf. All Resolve methods are iterators, so no
 * backend lookup runs until the caller enumerates the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Nortatra.Pilot.NotificationEx.Activity.Extentions;

namespace Nortatra.Pilot.NotificationEx.Activity.Core
{
    class PathResolver
    {
        /// <summary>
        /// As an iterator, this method runs nothing until enumerated. An empty path splits into one
        /// empty segment, which no resolver knows, so the result is empty.
        /// </summary>
        public static IEnumerable<T> Resolve<T>(string path, ResolverContext context, IModifierBackend backend)
        {
            var parts = path.Split('.');

            IEnumerable<IPartResolver> resolvers = new IPartResolver[] { new ResolverContextPartResolver(context, backend) };

            foreach (var part in parts)
            {
                // Each pass wraps the previous sequence lazily. Because foreach gives every
                // iteration its own part variable, each SelectMany keeps its own segment. Example:
                // "new.subscribers.email" goes root, then one object, then one person per
                // subscriber, then one string leaf each.
                resolvers = resolvers.SelectMany(x => x.Resolve(part));
            }

            foreach (var resolver in resolvers)
            {
                // The type test drops leaves holding null, such as a missing email, and needs the
                // exact runtime type: a person id is int, so asking for long yields nothing.
                // Non-leaf nodes also qualify, so "new" with T as INObject yields the object
                // itself.
                if (resolver.Current is T value)
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Resolve maps one path segment to the child nodes it reaches; Current is the value this
        /// node stands for.
        /// </summary>
        interface IPartResolver
        {
            IEnumerable<IPartResolver> Resolve(string part);

            object Current { get; }
        }

        // ReSharper disable InconsistentNaming
        private static class Parts
        {
            /// <summary>
            /// Segments are compared with ==, so matching is case-sensitive: "New" resolves
            /// nothing.
            /// </summary>
            public const string OLD = "old";
            public const string NEW = "new";
            public const string ATTR = "attr";
            public const string INITIATING_PERSON = "initiatingPerson";

            public const string PERSON = "person";
            public const string PEOPLE = "people";

            public const string LOGIN = "login";
            public const string EMAIL = "email";
            public const string MAIN_POSITION = "mainPosition";
            public const string POSITIONS = "positions";

            public const string ID = "id";
            public const string DISPLAY_NAME = "displayName";
            public const string TITLE = "title";
            public const string NAME = "name";
            public const string SUBSCRIBERS = "subscribers";
        }
        // ReSharper restore InconsistentNaming

        class ResolverContextPartResolver : IPartResolver
        {
            private readonly ResolverContext _context;
            private readonly IModifierBackend _backend;

            public ResolverContextPartResolver(ResolverContext context, IModifierBackend backend)
            {
                _context = context ?? throw new ArgumentNullException(nameof(context));
                _backend = backend ?? throw new ArgumentNullException(nameof(backend));
            }

            /// <summary>
            /// An absent old or new side yields nothing rather than failing, so the same path can
            /// be used against either side of a change.
            /// </summary>
            public IEnumerable<IPartResolver> Resolve(string part)
            {
                if (part == Parts.OLD)
                {
                    var obj = _context.Change.Old;

                    if (obj != null)
                        yield return new ObjectPartResolver(obj, _backend);
                }
                if (part == Parts.NEW)
                {
                    var obj = _context.Change.New;

                    if (obj != null)
                        yield return new ObjectPartResolver(obj, _backend);
                }
                if (part == Parts.INITIATING_PERSON && _context.InitiatingPerson != null)
                {
                    yield return new PersonPartResolver(_context.InitiatingPerson, _backend);
                }
            }

            /// <summary>
            /// Current is the context itself, which matters only if the walk stops at the root.
            /// </summary>
            public object Current => _context;
        }

        class ObjectPartResolver : IPartResolver
        {
            private readonly INObject _obj;
            private readonly IModifierBackend _backend;

            public ObjectPartResolver(INObject obj, IModifierBackend backend)
            {
                _obj = obj ?? throw new ArgumentNullException(nameof(obj));
                _backend = backend ?? throw new ArgumentNullException(nameof(backend));
            }

            /// <summary>
            /// An object knows the segments id, attr, subscribers and title; any other segment ends
            /// the branch.
            /// </summary>
            public IEnumerable<IPartResolver> Resolve(string part)
            {
                if (part == Parts.ID)
                    yield return new SimplePartResolver<Guid>(_obj.Id);
                if (part == Parts.ATTR)
                {
                    // The type is needed to read attribute kinds; if the backend does not know the
                    // type id, the attr branch yields nothing.
                    var type = _backend.GetType(_obj.TypeId);

                    if (type != null)
                        yield return new AttributesResolver(_obj.Attributes, type, _backend);
                }
                if (part == Parts.SUBSCRIBERS)
                {
                    // Each subscriber id is looked up separately and becomes its own branch, so an
                    // object with three subscribers gives three person nodes.
                    foreach (var subscriber in _obj.Subscribers)
                        yield return new PersonPartResolver(_backend.GetPerson(subscriber), _backend);
                }
                if (part == Parts.TITLE)
                {
                    var type = _backend.GetType(_obj.TypeId);

                    if (type != null)
                        yield return new SimplePartResolver<string>(_obj.GetTitle(type));
                }                

            }

            public object Current => _obj;
        }

        /// <summary>
        /// Resolves a segment as an attribute name and picks the leaf kind from the attribute type
        /// declared in the object's type.
        /// </summary>
        class AttributesResolver : IPartResolver
        {
            private readonly IReadOnlyDictionary<string, DValue> _attributes;
            private readonly INType _type;
            private readonly IModifierBackend _backend;

            public AttributesResolver(IReadOnlyDictionary<string, DValue> attributes, INType type,
                IModifierBackend backend)
            {
                _attributes = attributes;
                _type = type;
                _backend = backend;
            }

            public IEnumerable<IPartResolver> Resolve(string part)
            {
                // A value must exist in the object's attributes and its name must also be declared
                // by the type; if either is missing, nothing is yielded, even for Integer
                // attributes.
                if (_attributes.TryGetValue(part, out var value))
                {
                    // If the type declares the name more than once, the first declaration decides
                    // the kind.
                    var attr = _type.Attributes.FirstOrDefault(x => x.Name == part);

                    if (attr != null)
                    {
                        switch (attr.Type)
                        {
                            case MAttrType.Integer:
                                // A null stored value becomes 0, so the leaf is always a long,
                                // never an int.
                                yield return new SimplePartResolver<long>(value?.IntValue ?? 0);
                                break;

                            // A null stored value becomes DateTime.MinValue rather than being
                            // dropped.
                            case MAttrType.DateTime:
                                yield return
                                    new SimplePartResolver<DateTime>(value?.DateValue ?? DateTime.MinValue);
                                break;

                            // Each array element becomes its own string leaf, so one path can
                            // return several strings.
                            case MAttrType.Array:
                                if (value?.ArrayValue == null)
                                    break;

                                var values = value.ArrayValue;
                                foreach (var v in values)
                                    yield return new SimplePartResolver<string>(v);
                                break;

                            // The stored Guid is looked up among the backend metadata's user
                            // states; a missing Guid or an unknown state ends the branch.
                            case MAttrType.UserState:
                            {
                                if (value?.GuidValue == null)
                                    break;
                                var userState =
                                    _backend.GetMetadata().UserStates
                                        .FirstOrDefault(x => x.Id == value.GuidValue.Value);
                                if (userState == null)
                                    break;
                                yield return new UserStatePartResolver(userState);
                            }
                                break;
                            case MAttrType.OrgUnit:
                                // Org unit ids the backend cannot find are skipped.
                                if (value?.ArrayIntValue != null)
                                    foreach (var orgUnit in value.ArrayIntValue.Select(_backend.GetOrganisationUnit).Where(x => x != null))
                                        yield return new OrgUnitPartResolver(orgUnit, _backend);
                                break;

                            // Every other kind becomes the DValue's string form; a null value
                            // gives a null leaf, which the final type test in Resolve drops.
                            default:
                                yield return new SimplePartResolver<string>(value?.ToString());
                                break;
                        }
                    }
                }
            }

            public object Current => _attributes;
        }

        /// <summary>
        /// Wraps a person for the segments id, login, displayName, email, mainPosition and
        /// positions.
        /// </summary>
        class PersonPartResolver : IPartResolver
        {
            private readonly INPerson _person;
            private readonly IModifierBackend _backend;

            public PersonPartResolver(INPerson person, IModifierBackend backend)
            {
                _person = person;
                _backend = backend;
            }

            public IEnumerable<IPartResolver> Resolve(string part)
            {
                if (part == Parts.ID)
                    yield return new SimplePartResolver<int>(_person.Id);
                if (part == Parts.LOGIN)
                    yield return new SimplePartResolver<string>(_person.Login);
                if (part == Parts.DISPLAY_NAME)
                    yield return new SimplePartResolver<string>(_person.DisplayName);
                if (part == Parts.EMAIL)
                    yield return new SimplePartResolver<string>(_person.Email);
                // The main position id from MainPosition() is looked up as an org unit; if the
                // backend finds none, nothing is yielded.
                if (part == Parts.MAIN_POSITION)
                {
                    var position = _backend.GetOrganisationUnit(_person.MainPosition());

                    if (position != null)
                        yield return new OrgUnitPartResolver(position, _backend);
                }
                if (part == Parts.POSITIONS)
                {
                    // Each position id is looked up in turn, and units the backend cannot find are
                    // skipped, so the count can be lower than Positions.
                    foreach (var position in _person.Positions.Select(_backend.GetOrganisationUnit))
                    {
                        if (position == null)
                            continue;

                        yield return new OrgUnitPartResolver(position, _backend);
                    }
                }
            }

            public object Current => _person;
        }

        /// <summary>
        /// Org units expose id, displayName (read from Title), and the people holding the position.
        /// </summary>
        class OrgUnitPartResolver : IPartResolver
        {
            private readonly INOrganisationUnit _organisationUnit;
            private readonly IModifierBackend _backend;

            public OrgUnitPartResolver(INOrganisationUnit organisationUnit, IModifierBackend backend)
            {
                _organisationUnit = organisationUnit;
                _backend = backend;
            }

            public IEnumerable<IPartResolver> Resolve(string part)
            {
                if (part == Parts.ID)
                    yield return new SimplePartResolver<int>(_organisationUnit.Id);
                if (part == Parts.DISPLAY_NAME)
                    yield return new SimplePartResolver<string>(_organisationUnit.Title);
                // person yields at most the one person the backend returns for the position, while
                // people yields every person returned.
                if (part == Parts.PERSON)
                {
                    var person = _backend.GetPersonOnPosition(_organisationUnit.Id);

                    if (person != null)
                        yield return new PersonPartResolver(person, _backend);
                }
                if (part == Parts.PEOPLE)
                {
                    var people = _backend.GetPeopleOnPosition(_organisationUnit.Id);
                    foreach (var person in people)
                    {
                        yield return new PersonPartResolver(person, _backend);
                    }
                }
            }

            public object Current => _organisationUnit;
        }

        /// <summary>
        /// A leaf-like node for a user state, exposing its id, title and name.
        /// </summary>
        class UserStatePartResolver : IPartResolver
        {
            private readonly INUserState _userState;

            public UserStatePartResolver(INUserState userState)
            {
                _userState = userState;
            }

            public IEnumerable<IPartResolver> Resolve(string part)
            {
                if (part == Parts.ID)
                    yield return new SimplePartResolver<Guid>(_userState.Id);
                if (part == Parts.TITLE)
                    yield return new SimplePartResolver<string>(_userState.Title);
                if (part == Parts.NAME)
                    yield return new SimplePartResolver<string>(_userState.Name);
            }

            public object Current => _userState;
        }

        class SimplePartResolver<T> : IPartResolver
        {
            private readonly T _value;

            public SimplePartResolver(T value)
            {
                _value = value;
            }

            /// <summary>
            /// A leaf: a path that continues past a plain value, e.g. "new.id.x", yields nothing.
            /// </summary>
            public IEnumerable<IPartResolver> Resolve(string part) { return Enumerable.Empty<IPartResolver>();  }

            /// <summary>
            /// Value types come back boxed, so a Guid leaf matches T = Guid in the final type test.
            /// </summary>
            public object Current => _value;
        }
    }

    /// <summary>
    /// Carries the change and initiating person that the root resolver reads; both are required,
    /// and the constructor throws ArgumentNullException for either.
    /// </summary>
    public class ResolverContext
    {
        public INChange Change { get; }
        public INPerson InitiatingPerson { get; }

        public ResolverContext(INChange change, INPerson initiatingPerson)
        {
            Change = change ?? throw new ArgumentNullException(nameof(change));
            InitiatingPerson = initiatingPerson ?? throw new ArgumentNullException(nameof(initiatingPerson));
        }
    }
}
