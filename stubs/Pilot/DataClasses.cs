// Stand-in for the Pilot server SDK's data classes: objects, types and their attributes, people, org
// units, user states, relations and changes, with only the members the activity reads.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welletec.Pilot.DataClasses
{
    public enum MAttrType { String, Integer, Double, Decimal, DateTime, Array, UserState, OrgUnit }

    public enum ObjectRelationType { Child, Parent, Link }

    public enum AccessLevel { None, View, Edit, Full }

    /// <summary>
    /// One attribute value; only the field of its kind is set.
    /// </summary>
    public class DValue
    {
        public string StrValue { get; set; }
        public long? IntValue { get; set; }
        public double? DoubleValue { get; set; }
        public DateTime? DateValue { get; set; }
        public decimal? DecimalValue { get; set; }
        public Guid? GuidValue { get; set; }
        public string[] ArrayValue { get; set; }
        public int[] ArrayIntValue { get; set; }

        public object Value => (object)StrValue ?? IntValue ?? DoubleValue ?? DateValue ?? DecimalValue ?? GuidValue ?? ArrayValue ?? (object)ArrayIntValue;

        public DValue Clone()
        {
            var clone = (DValue)MemberwiseClone();
            clone.ArrayValue = (string[])ArrayValue?.Clone();
            clone.ArrayIntValue = (int[])ArrayIntValue?.Clone();
            return clone;
        }

        public override string ToString()
        {
            var value = Value;
            if (value is System.Collections.IEnumerable items && !(value is string))
                return string.Join(", ", items.Cast<object>());
            return value?.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// A relation of an object to another; two relations are equal when all their fields are.
    /// </summary>
    public class DRelation
    {
        public Guid Id { get; set; }
        public ObjectRelationType Type { get; set; }
        public Guid TargetId { get; set; }

        public override bool Equals(object obj) => obj is DRelation other && other.Id == Id && other.Type == Type && other.TargetId == TargetId;

        public override int GetHashCode() => HashCode.Combine(Id, Type, TargetId);
    }

    public interface INAttribute
    {
        string Name { get; }
        string Title { get; }
        MAttrType Type { get; }
        /// <summary>
        /// XML such as &lt;Configuration&gt;&lt;Format&gt;{0:N2}&lt;/Format&gt;&lt;/Configuration&gt;.
        /// </summary>
        string Configuration { get; }
        bool ShowInTree { get; }
        int DisplaySortOrder { get; }
    }

    public interface INType
    {
        int Id { get; }
        string Name { get; }
        string Title { get; }
        IEnumerable<INAttribute> Attributes { get; }
    }

    public interface INObject
    {
        Guid Id { get; }
        int TypeId { get; }
        IReadOnlyDictionary<string, DValue> Attributes { get; }
        IEnumerable<int> Subscribers { get; }
        IEnumerable<DRelation> Relations { get; }
        AccessLevel Access { get; }
    }

    public interface INPerson
    {
        int Id { get; }
        string Login { get; }
        string DisplayName { get; }
        string Email { get; }
        string Phone { get; }
        string Comment { get; }
        /// <summary>
        /// Org unit ids of the positions held, the main one first.
        /// </summary>
        IEnumerable<int> Positions { get; }
    }

    public interface INOrganisationUnit
    {
        int Id { get; }
        string Title { get; }
        IEnumerable<int> Children { get; }
    }

    public interface INUserState
    {
        Guid Id { get; }
        string Name { get; }
        string Title { get; }
    }

    public interface INChange
    {
        INObject Old { get; }
        INObject New { get; }
    }

    public class DChange : INChange
    {
        public INObject Old { get; set; }
        public INObject New { get; set; }

        public static INChange NChange(INObject old, INObject @new) => new DChange { Old = old, New = @new };
    }

    public class DAttribute : INAttribute
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public MAttrType Type { get; set; }
        public string Configuration { get; set; }
        public bool ShowInTree { get; set; }
        public int DisplaySortOrder { get; set; }
    }

    public class DType : INType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public IEnumerable<INAttribute> Attributes { get; set; } = Array.Empty<INAttribute>();
    }

    public class DObject : INObject
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int TypeId { get; set; }
        public IReadOnlyDictionary<string, DValue> Attributes { get; set; } = new Dictionary<string, DValue>();
        public IEnumerable<int> Subscribers { get; set; } = Array.Empty<int>();
        public IEnumerable<DRelation> Relations { get; set; } = Array.Empty<DRelation>();
        public AccessLevel Access { get; set; } = AccessLevel.Full;
    }

    public class DPerson : INPerson
    {
        public int Id { get; set; }
        public string Login { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Comment { get; set; }
        public IEnumerable<int> Positions { get; set; } = Array.Empty<int>();
    }

    public class DOrganisationUnit : INOrganisationUnit
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public IEnumerable<int> Children { get; set; } = Array.Empty<int>();
    }

    public class DUserState : INUserState
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Title { get; set; }
    }

    public static class DataClassesExtensions
    {
        /// <summary>
        /// The values of the type's attributes shown in the tree, in display order; the type's
        /// title when none of them is filled.
        /// </summary>
        public static string GetTitle(this INObject obj, INType type)
        {
            var parts = type.Attributes.Where(a => a.ShowInTree).OrderBy(a => a.DisplaySortOrder)
                .Select(a => obj.Attributes.TryGetValue(a.Name, out var v) ? v?.ToString() : null)
                .Where(s => !string.IsNullOrEmpty(s)).ToList();
            return parts.Count == 0 ? type.Title : string.Join(" ", parts);
        }

        /// <summary>
        /// The first position, or -1 for a person without one.
        /// </summary>
        public static int MainPosition(this INPerson person) => person.Positions.DefaultIfEmpty(-1).First();
    }
}
