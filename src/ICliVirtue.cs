/*
 * A shared contract met by both the XML-attribute and the XML-element command-line marks, so code
 * can read a member's flags, metadata and assignment state without knowing which mark the member
 * carries.
 */
using System;
using System.Xml.Serialization;
using Lantedex.Utils;
using System.Reflection;

namespace Lantedex.Cli
{
    public interface ICliVirtue
    {
        bool Option { get; }
        bool BuiltIn { get; }
        bool Required { get; set; }
        FlagTypes FlagTypes { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        string[] Flags { get; set; }
        object[] Values { get; set; }
        object Default { get; set; }
        MemberInfo MemberInfo { get; set; }
        Type MemberInfoType { get; }

        bool IsAssigned(object target);
    }
}
