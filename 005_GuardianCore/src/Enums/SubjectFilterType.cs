/*
 * Selects how a subject is matched, with Disabled as the default zero value. Each Description
 * holds the readable label.
 */
using System.ComponentModel;

namespace Guardian.Core.Enums;

public enum SubjectFilterType
{
    [Description("Disabled")]
    Disabled,

    [Description("Subject Equals")]
    SubjectEquals,

    [Description("Subject Starts With")]
    SubjectStartsWith,

    [Description("Subject Ends With")]
    SubjectEndsWith,

    [Description("Subject Contains")]
    SubjectContains
}
