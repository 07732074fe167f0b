/*
 * Ways to match an update mail's subject, each with a Description display text; Disabled is 0, so
 * an unset value is Disabled.
 */
using System.ComponentModel;
using Guardian.Helpers;

namespace Guardian.Modals.EmailUpdates.ViewModel
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum SubjectFilterType
    {
        [Description("Disabled")]
        Disabled = 0,

        [Description("Subject Equals")]
        SubjectEquals = 1,

        [Description("Subject Starts With")]
        SubjectStartsWith = 2,

        [Description("Subject Ends With")]
        SubjectEndsWith = 3,

        [Description("Subject Contains")]
        SubjectContains = 4,
    }
}
