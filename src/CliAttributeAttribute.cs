/*
 * Marks a field or property as a command-line entry that also serializes as an XML attribute. The
 * mark holds the entry's flags, flag styles, name, description, values and default. Once a caller
 * fills MemberInfo with the marked member, the mark can report whether that member is declared on
 * CliBuilder, whether it is required or optional, what type it holds, and whether a given object
 * has a non-default value in it. Equality and hashing both follow MemberInfo, so marks on the same
 * member collapse together in sets and dictionary keys.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;
using Lantedex.Utils;

namespace Lantedex.Cli
{
    [AttributeUsage(AttributeTargets.Property|AttributeTargets.Field, AllowMultiple=false)]
    public class CliAttributeAttribute : XmlAttributeAttribute, ICliVirtue
    {
        /// <summary>
        /// The params array becomes Flags as given, so a mark with no arguments gets an empty
        /// array. FlagTypes starts at Undef (0), so no flag style is selected until a caller sets
        /// one.
        /// </summary>
        public CliAttributeAttribute(params string[] flags)
        {
            this.Flags = flags;
            this.FlagTypes = FlagTypes.Undef;
        }
        /// <summary>
        /// Option and BuiltIn both read MemberInfo.DeclaringType, so MemberInfo must be set first
        /// or they throw NullReferenceException. A member that is required or built in is never an
        /// option.
        /// </summary>
        public bool Option { get { return !BuiltIn && !Required; } }
        public bool BuiltIn { get { return MemberInfo.DeclaringType.Equals(typeof(CliBuilder)); } }

        private bool required;
        public bool Required 
        {
            get
            {
                return required;
            }
            set
            {
                required = value;
            }
        }
        private FlagTypes types;
        public FlagTypes FlagTypes
        {
            get
            {
                return types;
            }
            set
            {
                types = value;
            }
        }
        private string name;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        private string description;
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }
        private string[] flags;
        public string[] Flags
        {
            get
            {
                return flags;
            }
            set
            {
                flags = value;
            }
        }
        private object[] values;
        public object[] Values
        {
            get
            {
                return values;
            }
            set
            {
                values = value;
            }
        }
        private object defaults;
        public object Default
        {
            get
            {
                return defaults;
            }
            set
            {
                defaults = value;
            }
        }
        private object target;
        public object Target
        {
            get
            {
                return target;
            }
            set
            {
                target = value;
            }
        }
        private MemberInfo memberInfo;
        public MemberInfo MemberInfo
        {
            get
            {
                return memberInfo;
            }
            set
            {
                memberInfo = value;
            }
        }
        /// <summary>
        /// Yields null when MemberInfo is neither a PropertyInfo nor a FieldInfo, which includes
        /// when it is unset.
        /// </summary>
        public Type MemberInfoType { get { return MemberInfo is PropertyInfo ? (MemberInfo as PropertyInfo).PropertyType : MemberInfo is FieldInfo ? (MemberInfo as FieldInfo).FieldType : null; } }
        /// <summary>
        /// Returns false for a null target, and also when MemberInfo is neither a property nor a
        /// field. Otherwise it compares the current value with the type's default by value.
        /// </summary>
        public bool IsAssigned(object target)
        {
            bool result = false;
            if (target != null)
            {
                // The two-argument Equals here is the static object.Equals, not this class's
                // override, so boxed values are compared through their own type's Equals. For
                // example, an int field holding 5 counts as assigned unless Default() for int also
                // yields 5.
                if (MemberInfo is PropertyInfo)
                    result = !Equals((MemberInfo as PropertyInfo).GetValue(target, null), MemberInfoType.Default());
                else if (MemberInfo is FieldInfo)
                    result = !Equals((MemberInfo as FieldInfo).GetValue(target), MemberInfoType.Default());

            }
            return result;
        }
        public override string ToString()
        {
            // Flags and Values pass through the Flatten helper with "|" as the separator.
            return string.Format("Name={0} Types={1} Flags={2} Values={3}", Name, FlagTypes, Flags.Flatten("|"), Values.Flatten("|"));
        }

        /// <summary>
        /// Equality rests only on MemberInfo. Two marks without a MemberInfo are never equal, unless
        /// it is the same instance compared with itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The result starts as reference identity and is replaced only when obj is the same
            // mark type and both sides have a MemberInfo. For example, two marks on the same field
            // with different Flags compare equal.
            bool result = ReferenceEquals(this, obj);
            CliAttributeAttribute dst = obj as CliAttributeAttribute;
            if (dst != null)
            {
                if (MemberInfo != null && dst.MemberInfo != null)
                    result = MemberInfo.Equals(dst.MemberInfo);
            }
            return result;
        }

        /// <summary>
        /// The hash follows the MemberInfo-based equality.
        /// </summary>
        public override int GetHashCode()
        {
            // Without a MemberInfo the base hash is used, and it only has to agree when an
            // instance is compared with itself.
            return MemberInfo != null ? MemberInfo.GetHashCode() : base.GetHashCode();
        }
    }

    
}
