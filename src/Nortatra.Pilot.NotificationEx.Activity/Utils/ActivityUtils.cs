/*
 * Chooses which objects an automation activity works on. When the activity's Target isn't Element,
 * only the event source is used. Otherwise the source's relations are used: either all current
 * relations, optionally filtered by relation type, or only those the event's change added or
 * removed. The objects those relations point to are then loaded. A related object is kept only if
 * AccessCalculator doesn't report it forbidden and its type name is in the target-types list, or
 * that list is empty.
 */
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Welletec.Pilot.ServerExtensions.SDK;
using Nortatra.Pilot.NotificationEx.Activity.Common;
using Nortatra.Pilot.NotificationEx.Activity.Extentions;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Nortatra.Pilot.NotificationEx.Activity.Utils
{
    internal class ActivityUtils
    {
        /// <summary>
        /// Получить список объектов, которые следует обработать в активности
        /// </summary>
        /// <param name="context"></param>
        /// <param name="backend"></param>
        /// <param name="sourceActivity"></param>
        /// <returns></returns>
        public static IEnumerable<INObject> GetObjectsToExecute(IAutomationEventContext context, IModifierBackend backend, IServerActivityContext sourceActivity)
        {
            // Any Target other than Element yields just the source object, loaded again from the
            // backend.
            if (sourceActivity.Target != TargetType.Element)
            {
                return new INObject[] { GetObject(context.Source.Id, backend) };
            }

            // When a change-kind filter is set, only relations that differ between the old and new
            // states are used. Otherwise every current relation is.
            return sourceActivity.RelationFilterByChangeKind.HasValue ?
                GetRelatedObjectsByKind(context, backend, sourceActivity) :
                GetRelatedObjects(context, backend, sourceActivity);

        }

        /// <summary>
        /// Получить объект по ID
        /// </summary>
        /// <param name="id"></param>
        /// <param name="backend"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static INObject GetObject(Guid id, IModifierBackend backend)
        {
            var nObject = backend.GetObject(id);

            // A null result becomes an exception naming the ID, so callers never receive null.
            if (nObject == null)
                throw new Exception("Object not found -" + id);

            return nObject;
        }

        /// <summary>
        /// Получить все связанные объекты для заданного объекта, которые отвечают фильтрам связей и типов источника.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="backend"></param>
        /// <param name="sourceActivity"></param>
        /// <returns></returns>
        public static IEnumerable<INObject> GetRelatedObjects(IAutomationEventContext context, IModifierBackend backend, IServerActivityContext sourceActivity)
        {
            INObject nObject = GetObject(context.Source.Id, backend);

            // A null RelationType keeps every relation. Otherwise only relations of that type are
            // kept.
            IEnumerable<DRelation> relations = sourceActivity.RelationType == null ? nObject.Relations : nObject.Relations.Where(x => x.Type == sourceActivity.RelationType);
            return RestoreObjectsFromRelations(sourceActivity, backend, relations);
        }

        /// <summary>
        /// Получить все объекты релевантные тригеру действия (удалено, добавлено и т.д.) для которые отвечают фильтрам связей и типов источника.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="backend"></param>
        /// <param name="sourceActivity"></param>
        /// <returns></returns>
        public static IEnumerable<INObject> GetRelatedObjectsByKind(IAutomationEventContext context, IModifierBackend backend, IServerActivityContext sourceActivity)
        {
            // Matches on either the new or the old state, so created objects (no Old) and deleted
            // objects (no New) are found too.
            INChange change = context.Changes.FirstOrDefault(x => x.New?.Id == context.Source.Id || x.Old?.Id == context.Source.Id);
            if (change != null)
            {
                switch (sourceActivity.RelationFilterByChangeKind)
                {
                    case RelationFilterByChangeKind.AddedRelations:
                        {
                            if (change.New != null)
                            {
                                // With no old state, every new relation counts as added. Otherwise
                                // Except keeps the new relations not found in the old state by
                                // DRelation equality. For example, old {A,B} and new {B,C} give
                                // {C}.
                                IEnumerable<DRelation> relations = change.Old == null ? change.New.Relations : change.New.Relations.Except(change.Old.Relations);
                                return RestoreObjectsFromRelations(sourceActivity, backend, relations);
                            }
                            // With no new state there are no added relations, so the method
                            // returns the empty array.
                            break;
                        }
                    case RelationFilterByChangeKind.RemovedRelations:
                        {
                            if (change.Old != null)
                            {
                                // Mirror of the added case. For example, old {A,B} and new {B,C}
                                // give {A}. With no new state, every old relation counts as
                                // removed.
                                IEnumerable<DRelation> relations = change.New == null ? change.Old.Relations : change.Old.Relations.Except(change.New.Relations);
                                return RestoreObjectsFromRelations(sourceActivity, backend, relations);
                            }
                            break;
                        }
                }

            }
            // Reached when no change matches the source, when the state a filter needs is missing,
            // or when the filter is neither kind.
            return Array.Empty<INObject>();
        }

        /// <summary>
        /// Восстановить объекты по их связям
        /// </summary>
        /// <param name="sourceActivity"></param>
        /// <param name="backend"></param>
        /// <param name="relations"></param>
        /// <returns></returns>
        public static IEnumerable<INObject> RestoreObjectsFromRelations(IServerActivityContext sourceActivity, IModifierBackend backend, IEnumerable<DRelation> relations)
        {
            List<INObject> result = new List<INObject>();
            // Read once per call. An empty list means type names are not filtered.
            var types = sourceActivity.GetStringCollection(Consts.TARGETTYPES_PARAM);
            foreach (var relation in relations)
            {
                // Every relation target is loaded, and a missing object throws, which ends the
                // whole call.
                INObject relObj = GetObject(relation.TargetId, backend);
                
                if (!AccessCalculator.IsForbidden(relObj))
                {
                    var nType = backend.GetTypes()[relObj.TypeId];

                    // Type names, not titles, are compared. For example, target types ["Task"]
                    // keep only objects whose type Name is Task.
                    if (nType != null && (types.Count() == 0 || types.Contains(nType.Name)))
                        result.Add(relObj);
                }
            }

            // A filled list is returned, so enumerating it again doesn't reload objects.
            return result;
        }


    }
}
