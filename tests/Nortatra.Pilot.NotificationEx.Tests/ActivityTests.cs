/*
 * Tests object selection, recipient path resolution, message formatting and attribute formatting
 * against the in-memory backend and sample objects from Data. Objects puts the known objects into
 * a fresh backend and reduces the result to ids, so assertions check both membership and order.
 * Paths such as new.attr.executor.person.id are resolved against a ResolverContext built from a
 * change and the initiating person, and unknown segments resolve to nothing. Formatter tests cover
 * placeholders, escaped braces, format specifiers and provider order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nortatra.Pilot.NotificationEx.Activity.Core;
using Nortatra.Pilot.NotificationEx.Activity.Extentions;
using Nortatra.Pilot.NotificationEx.Activity.Providers;
using Nortatra.Pilot.NotificationEx.Activity.Utils;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.ServerExtensions.SDK;
using Xunit;

namespace Nortatra.Pilot.NotificationEx.Tests
{
    // The parts RunAsync joins behind the licence: objects to handle, recipients, message text.
    public class ActivityTests
    {
        /// <summary>
        /// Aggregate adds each known object to a new backend; ToList fixes the result before it is
        /// compared.
        /// </summary>
        private static IEnumerable<Guid> Objects(AutomationEventContext evt, ServerActivityContext ctx, params DObject[] known) =>
            ActivityUtils.GetObjectsToExecute(evt, known.Aggregate(Data.Backend(), (b, o) => b.Add(o)), ctx).Select(o => o.Id).ToList();

        [Fact]
        public void ObjectsToHandle_SourceAloneOrRelatedOfTargetTypes()
        {
            // doc and task are related objects of two different types; hidden has AccessLevel.None
            // and must be left out of every result.
            DObject doc = new DObject { TypeId = 2 }, task = Data.Task("sub"), hidden = new DObject { TypeId = 2, Access = AccessLevel.None };
            var source = Data.Task("main", 12, doc, task, hidden);
            var evt = new AutomationEventContext { Source = source, InitiatingPerson = Data.Ivan };
            var all = new[] { source, doc, task, hidden };

            // Source yields the source alone. Element yields the related objects in relation
            // order, without hidden. A targetTypes list of "doc" keeps only objects of that type
            // name, which drops the sub-task.
            Assert.Equal(new[] { source.Id }, Objects(evt, Data.Params(TargetType.Source), all));
            Assert.Equal(new[] { doc.Id, task.Id }, Objects(evt, Data.Params(TargetType.Element), all));
            Assert.Equal(new[] { doc.Id }, Objects(evt, Data.Params(TargetType.Element, ("targetTypes", "[\"doc\"]")), all));
        }

        [Fact]
        public void ObjectsToHandle_AddedOrRemovedRelationsOfTheChange()
        {
            DObject a = new DObject { TypeId = 2 }, b = new DObject { TypeId = 2 }, c = new DObject { TypeId = 2 };
            var before = Data.Task("t", 12, a, b);
            var after = Data.Task("t", 12, b, c);
            // Sharing the id makes before and after two versions of one object: a and b before, b
            // and c after.
            after.Id = before.Id;
            var evt = new AutomationEventContext { Source = after, InitiatingPerson = Data.Ivan, Changes = new[] { DChange.NChange(before, after) } };
            var ctx = Data.Params(TargetType.Element);

            ctx.RelationFilterByChangeKind = RelationFilterByChangeKind.AddedRelations;
            // AddedRelations keeps what after has and before lacks (c); RemovedRelations keeps
            // what before had and after lacks (a).
            Assert.Equal(new[] { c.Id }, Objects(evt, ctx, after, a, b, c));
            ctx.RelationFilterByChangeKind = RelationFilterByChangeKind.RemovedRelations;
            Assert.Equal(new[] { a.Id }, Objects(evt, ctx, after, a, b, c));
            // With no old version, the removed-relations filter still set on ctx finds nothing.
            evt.Changes = new[] { DChange.NChange(null, after) };
            Assert.Empty(Objects(evt, ctx, after, a, b, c));
        }

        [Fact]
        public void Recipients_ByPathsLessIgnoreList()
        {
            var backend = Data.Backend();
            var ctx = new ResolverContext(DChange.NChange(null, Data.Task("t")), Data.Ivan);
            var activity = Data.Params(TargetType.Source, ("subscribers", "[\"new.attr.executor.person.id\", \"new.subscribers.id\", \"initiatingPerson.id\"]"), ("ignoreList", "[\"initiatingPerson.id\"]"));

            var subscribers = activity.GetStringCollection("subscribers").SelectMany(p => PathResolver.Resolve<int>(p, ctx, backend));
            var ignored = activity.GetStringCollection("ignoreList").SelectMany(p => PathResolver.Resolve<int>(p, ctx, backend));

            // Trace: the executor is position 12, held by person 2; the task's subscribers are 1
            // and 3; the initiating person is 1, so the result is 2,1,3,1. Except removes the
            // ignored 1 and also collapses duplicates, which leaves 2,3.
            Assert.Equal(new[] { 2, 1, 3, 1 }, subscribers);
            Assert.Equal(new[] { 2, 3 }, subscribers.Except(ignored));
        }

        [Theory]
        [InlineData("new.attr.executor.people.id", "2,3")]
        [InlineData("new.attr.state.title", "Done")]
        [InlineData("initiatingPerson.mainPosition.id", "11")]
        [InlineData("old.id", "")]
        [InlineData("new.nothing.id", "")]
        [InlineData("subscribers.id", "")]
        public void PathResolver_FansOutAndDropsUnknownParts(string path, string expected)
        {
            // Unit 11 is added so the initiating person's position 11 can be found for
            // mainPosition.
            var backend = Data.Backend().Add(new DOrganisationUnit { Id = 11 });
            var ctx = new ResolverContext(DChange.NChange(null, Data.Task("t", 10)), Data.Ivan);
            // Traces: executor.people on unit 10 fans out to its children 12 and 13, held by
            // persons 2 and 3; state.title reads the Done state; old.id is empty because the
            // change has no old version; an unknown attribute, or a path without new or old,
            // yields nothing.
            Assert.Equal(expected, string.Join(",", PathResolver.Resolve<object>(path, ctx, backend)));
        }

        [Fact]
        public void PathResolver_SkipsAnOrgUnitTheBackendNoLongerFinds()
        {
            var ctx = new ResolverContext(DChange.NChange(null, Data.Task("t", 99)), Data.Ivan);
            // Unit 99 is not in the backend, so the path yields an empty result rather than
            // throwing.
            Assert.Empty(PathResolver.Resolve<int>("new.attr.executor.person.id", ctx, Data.Backend()));
        }

        [Fact]
        public void Message_FromNotificationKeywords()
        {
            var ctx = new ResolverContext(DChange.NChange(Data.Task("Draft"), Data.Task("Pump")), Data.Ivan);
            var formatter = new NumeratorFormatter<ResolverContext>(new NotificationKeywordProvider(Data.Backend()));

            Assert.Equal("Pump changed by Ivan Ivanov", formatter.Format(ctx, "{new.attr.name} changed by {initiatingPerson.displayName}"));
            // old.attr reads the old version; ":D4" turns 42 into 0042; doubled braces become
            // literal braces and the text inside is not resolved; an unknown key becomes an empty
            // string.
            Assert.Equal("was Draft, 0042, {new.attr.name}, []", formatter.Format(ctx, "was {old.attr.name}, {new.attr.count:D4}, {{new.attr.name}}, [{new.unknown}]"));
            Assert.Equal("Pump: 42 (Pump)", formatter.Format(ctx, "{new.attr.name}: {new.attr.count} ({new.attr.name})"));
            // countOfSheets resolves as its own key and not as count followed by extra text.
            Assert.Equal("42 (3 sheets)", formatter.Format(ctx, "{new.attr.count} ({new.attr.countOfSheets} sheets)"));
        }

        [Fact]
        public void AttributeFormatter_FormatsCopiesByAttributeConfiguration()
        {
            var task = Data.Task("Pump");
            // The formatted values follow type 1's configuration: count with D4 gives 0042, and
            // price with N2 under de-DE gives 1.234,50; name has no configuration and passes
            // through.
            var values = AttributeFormatter.Format(Data.Backend().GetType(1), task.Attributes);

            Assert.Equal("0042", values["count"].StrValue);
            Assert.Equal("1.234,50", values["price"].StrValue);
            Assert.Equal("Pump", values["name"].StrValue);
            // The task's own attributes stay unformatted, so Format works on copies.
            Assert.Null(task.Attributes["count"].StrValue);
            // With no type there is no configuration, so price gets no string value.
            Assert.Null(AttributeFormatter.Format(null, task.Attributes)["price"].StrValue);
        }

        [Fact]
        public void KeywordProviders_FirstAnswerWins()
        {
            // Providers are asked in order. Attributes answer name and count;
            // CurrentDateProvider(true) answers CurrentDate with ***; UnknownProvider answers the
            // remaining key the same way.
            var providers = new NumeratorKeywordProviderAggregator<INObject>(new INumeratorKeywordProvider<INObject>[]
                { new AttributeKeywordProvider(), new CurrentDateProvider(true), new UnknownProvider(null) });
            var formatter = new NumeratorFormatter<INObject>(providers);

            Assert.Equal("Pump/42/***/***", formatter.Format(Data.Task("Pump"), "{name}/{count}/{CurrentDate}/{other}"));
            // With false, the date provider returns a DateTime instead of text.
            Assert.IsType<DateTime>(new CurrentDateProvider(false).GetValue(null, "CurrentDate"));
        }
    }
}
