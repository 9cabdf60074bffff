// Example host: does the Pilot server's part for the activity SendNotificationsEx. It loads the
// activity through MEF from its build folder, builds one change event over the in-memory backend and
// runs the activity on it.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Welletec.Pilot.ServerExtensions.SDK;

// Relative paths, including the default build folder, resolve against the current directory, so
// without an argument the host has to be started from the folder that holds src.
var activityDir = Path.GetFullPath(args.Length > 0 ? args[0] : "src/Nortatra.Pilot.NotificationEx.Activity/bin/Debug/net10.0");

// The type's Name "task" is the one the sourceTypes parameter lists, and its Id 1 is the TypeId of
// both task states below.
var type = new DType
{
    Id = 1, Name = "task", Title = "Task",
    Attributes = new INAttribute[]
    {
        new DAttribute { Name = "name", Title = "Name", Type = MAttrType.String, ShowInTree = true },
        new DAttribute { Name = "executor", Title = "Executor", Type = MAttrType.OrgUnit }
    }
};
// The Positions 11, 10 and 12 of these three persons are the ids of the organisation units added
// to the backend.
var initiator = new DPerson { Id = 1, Login = "ivanov", DisplayName = "Ivan Ivanov", Email = "ivanov@example.org", Positions = new[] { 11 } };
var executor = new DPerson { Id = 2, Login = "petrov", DisplayName = "Petr Petrov", Email = "petrov@example.org", Phone = "+100", Positions = new[] { 10 } };
var watcher = new DPerson { Id = 3, Login = "sidorov", DisplayName = "Sidor Sidorov", Email = "sidorov@example.org", Positions = new[] { 12 } };
var id = Guid.NewGuid();
// oldTask and newTask share one id and differ only in "name"; the executor attribute holds
// position 10 in both, and the subscriber values 1 and 3 are the ids of the initiator and the
// watcher.
var oldTask = new DObject { Id = id, TypeId = 1, Subscribers = new[] { 1, 3 }, Attributes = new Dictionary<string, DValue> { ["name"] = new DValue { StrValue = "Draft" }, ["executor"] = new DValue { ArrayIntValue = new[] { 10 } } } };
var newTask = new DObject { Id = id, TypeId = 1, Subscribers = new[] { 1, 3 }, Attributes = new Dictionary<string, DValue> { ["name"] = new DValue { StrValue = "Pump drawing" }, ["executor"] = new DValue { ArrayIntValue = new[] { 10 } } } };

// Only the new state of the task is in the backend; the old state reaches the activity only
// through the change in the event context.
var backend = new InMemoryBackend()
    .Add(type).Add(initiator).Add(executor).Add(watcher).Add(newTask)
    .Add(new DOrganisationUnit { Id = 10, Title = "Engineer" }).Add(new DOrganisationUnit { Id = 11, Title = "Manager" }).Add(new DOrganisationUnit { Id = 12, Title = "Checker" });

// Every parameter value is a string, and the list-valued ones are written as JSON arrays in text.
var activityContext = new ServerActivityContext
{
    Target = TargetType.Source,
    Params = new Dictionary<string, object>
    {
        ["subscribers"] = "[\"new.attr.executor.person.id\", \"new.subscribers.id\"]",
        ["message"] = "{new.attr.name} changed by {initiatingPerson.displayName}",
        ["sourceTypes"] = "[\"task\"]",
        ["target"] = "Source",
        ["ignoreList"] = "[\"initiatingPerson.id\"]"
    }
};
// A single change, built from the old and new states, stands for one edit of the task by the
// initiator.
var eventContext = new AutomationEventContext { Source = newTask, InitiatingPerson = initiator, Changes = new[] { DChange.NChange(oldTask, newTask) } };

// The server finds its activities among the MEF exports of IServerActivity.
using var container = new CompositionContainer(new DirectoryCatalog(activityDir, "Nortatra.Pilot.NotificationEx.Activity.dll"));
// The search pattern limits the catalog to that one assembly; Single throws when no export or more
// than one export has this name.
var activity = container.GetExportedValues<IServerActivity>().Single(a => a.Name == "SendNotificationsEx");
Console.WriteLine("Running " + activity.Name + " from " + activityDir);
// The same backend object is passed for both of the first two parameters.
await activity.RunAsync(backend, backend, activityContext, eventContext);
Console.WriteLine("Done; its log: " + Path.Combine(activityDir, "Log.log"));
